/*
 * Loads one survey_po by id, works out which surveys to list for it, and shows them in a portrait
 * layout and a landscape layout that swap visibility when the page is resized. A tapped row either
 * opens the asset page (the synthetic row with id -100) or starts a survey. Starting a survey
 * writes a new ralsavel_visit_survey and one answer row per question to SQLite, then replaces the
 * app's main page. While visible, the page handles MessagingCenter messages for location updates,
 * quick add, description, instructions and support, and it drops them again when it disappears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using RalsaVel.Models;
using Xamarin.Forms.Xaml;
using RalsaVel.Util;
using RalsaVel.Service;
using RalsaVel.Controls;
using Xamarin.Essentials;
using Plugin.Media.Abstractions;
using Plugin.Geolocator.Abstractions;
using RalsaVel.DataRepositories;

namespace RalsaVel {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartSurvey : ContentPage {

        /// <summary>
        /// Loaded once in the constructor and also used as the BindingContext, so distance updates
        /// are written onto this same object.
        /// </summary>
        private survey_po _survey_po;
        private POsPage _root_page;
        /// <summary>
        /// Distance compared against 5 before a survey starts; it stays 0 when no positive distance
        /// was given, and 0 skips the confirmation prompt.
        /// </summary>
        private double _distance_away = 0;
        /// <summary>
        /// Set in the constructor when this record's project_id appears in
        /// projects_for_asset_survey_map; it switches PopulateSurveys to arrival/departure mode.
        /// </summary>
        private bool _has_asset_survey_map = false;
        private bool _stopUpdatingLocation = false;

        /// <summary>
        /// Shared items source for both layouts, refilled by PopulateSurveys; in asset-map mode its
        /// last entry is the synthetic id -100 row.
        /// </summary>
        public ObservableCollection<survey> Surveys = new ObservableCollection<survey>(new List<survey> {});

        public StartSurvey () {
        }

        /// <summary>
        /// survey_po_id must match a stored row, because First() throws InvalidOperationException
        /// when none does.
        /// </summary>
        public StartSurvey (POsPage root_page, int survey_po_id, double? distance_away) {
            InitializeComponent ();

            // Templates are set before the items source, so every generated row already carries
            // its tap gesture.
            BindableLayout.SetItemTemplate(listOfChecklists_portrait, CreateChecklistTemplate());
            BindableLayout.SetItemTemplate(listOfChecklists_landscape, CreateChecklistTemplate());

            lock (SQLiteRepository.DbLockObject) {
                _survey_po = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Where(c => c.id == survey_po_id).First();
            }

            _root_page = root_page;

            //check if we need to go to the asset page instead of listing out each individual survey
            List<projects_for_asset_survey_map> project_asset_map_list = null;
            lock (SQLiteRepository.DbLockObject) {
                project_asset_map_list = AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().ToList();
            }
            // A linear scan over the map table in which any single matching project_id is enough
            // to set the flag.
            if (project_asset_map_list != null && project_asset_map_list.Count > 0) {
                foreach (projects_for_asset_survey_map p in project_asset_map_list) {
                    if (_survey_po.project_id == p.project_id) {
                        _has_asset_survey_map = true;
                        break;
                    }
                }
            }

            // PopulateSurveys must run after _has_asset_survey_map is computed, since that flag
            // picks which filtering branch it takes.
            BindingContext = _survey_po;
            Title = _survey_po.familiar_name;

            //Populate surveys
            PopulateSurveys();
            BindableLayout.SetItemsSource(listOfChecklists_portrait, Surveys);
            BindableLayout.SetItemsSource(listOfChecklists_landscape, Surveys);

            // Only a positive distance overrides the default; null or 0 leaves both _distance_away
            // and the record's distance_away untouched.
            if (distance_away != null && (double)distance_away > 0) {
                _distance_away = (double)distance_away;
                _survey_po.distance_away = _distance_away;
            }

            this.SizeChanged += StartSurvey_SizeChanged;
        }

        /// <summary>
        /// Builds a row factory that runs once per item: the "blackText" style is looked up in the
        /// page resources first, then the application resources, and stays null if neither defines
        /// it.
        /// </summary>
        private DataTemplate CreateChecklistTemplate() {
            return new DataTemplate(() => {
                object style;
                if (!Resources.TryGetValue("blackText", out style))
                    Application.Current.Resources.TryGetValue("blackText", out style);

                var label = new Label();
                label.SetBinding(Label.TextProperty, "name");
                label.Style = (Style)style;
                label.HorizontalOptions = LayoutOptions.StartAndExpand;
                label.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                label.Padding = new Thickness(0, 10, 0, 10);

                var tapGesture = new TapGestureRecognizer();
                tapGesture.Tapped += Handle_ItemTapped;
                // The tapped row's survey is passed through CommandParameter, which
                // Handle_ItemTapped casts back.
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                tapGesture.NumberOfTapsRequired = 1;
                label.GestureRecognizers.Add(tapGesture);

                return label;
            });
        }

        /// <summary>
        /// Navigates only when the synthetic asset row exists, that is in asset-map mode, and
        /// unlike a tap it asks no distance question.
        /// </summary>
        public void ShowAssetsPage() {
            if (Surveys.Where(c => c.id == -100).Any()) {
                Navigation.PushAsync(new AssetPage(_survey_po.id));
            }
        }

        /// <summary>
        /// Exactly one of the two layouts is visible after each size change, so the shared Surveys
        /// list appears only once.
        /// </summary>
        void StartSurvey_SizeChanged(object sender, EventArgs e) {
            if(RalsaVel.Util.FormsUtil.IsPortrait(this)) {
                layoutPortrait.IsVisible = true;
                layoutLandscape.IsVisible = false;
            } else {
                layoutPortrait.IsVisible = false;
                layoutLandscape.IsVisible = true;
            }
        }

        protected async override void OnAppearing() {
            base.OnAppearing();
            // Each subscription here has a matching Unsubscribe in OnDisappearing, so showing the
            // page again does not stack duplicate handlers.
            MessagingCenter.Subscribe<Plugin.Geolocator.Abstractions.Position>(this, "LastKnownLocationUpdated", async p => {
                //update the distance
                _distance_away = LocationService.DistanceAway((double)_survey_po.lat, (double)_survey_po.lon, p.Latitude, p.Longitude);
                _survey_po.distance_away = _distance_away;
            });

            //capture the quick add in the survey start page
            MessagingCenter.Subscribe<survey_po>(this, "QuickAdd", async (sp) => {
                // Choosing "Nevermind" or dismissing the sheet yields a value that matches no
                // case, so nothing happens.
                string action = await DisplayActionSheet("What would you like to send?", "Nevermind", null, new string[]{"Quick Picture", "Quick Note"});
                switch (action) {
                    case "Quick Picture":
                        try {
                            // A false result shows no toast and no alert.
                            bool success = await QuickUtil.TakeQuickPictureAsync(sp);
                            if(success) {
                                AppSingleton.Instance.ShowToast("Quick picture sent!", IAppSingleton.MyToastLength.SHORT);
                            }
                        } catch (MediaPermissionException) {
                            await DisplayAlert("Camera Permission Required", "Whoops! It looks like this app doesn't have permission to use your camera. Please go to Settings on your device and allow this app to use your camera. Otherwise, you can take a picture with the regular camera app, and use the File button to load it into the checklist.","Ok");
                        } catch (Exception e) {
                            await DisplayAlert("Whoops!", "Something went wrong. Please try again and please submit a ticket if this keeps happening!","Ok");
                        }
                        break;
                    case "Quick Note":
                        // The note is sent only when the modal NotePage raises NoteAccepted; any
                        // failure while sending is reported with an alert.
                        NotePage notePage = new NotePage(sp);
                        notePage.NoteAccepted += async (object s, NoteAcceptedEventArgs a) =>
                        {
                            try {
                                await QuickUtil.AddQuickNoteAsync(sp,a.Note);
                                AppSingleton.Instance.ShowToast("Quick note sent!", IAppSingleton.MyToastLength.SHORT);
                            } catch (Exception e) {
                                await DisplayAlert("Whoops!", "Something went wrong. Please try again and please submit a ticket if this keeps happening!","Ok");
                            }
                        };
                        await Navigation.PushModalAsync(notePage);
                        break;
                }
            });

            MessagingCenter.Subscribe<survey_po>(this, "ShowPOFullDescription", async (surveyPo) => {
                await ShowMoreDescription(surveyPo);
            });

            MessagingCenter.Subscribe<survey_po>(this, "ShowPOFullInstructions", async (surveyPo) => {
                await ShowMoreInstructions(surveyPo);
            });

            MessagingCenter.Subscribe<survey_po>(this, "SupportEmail", async (surveyPo) => {
                //get the user email
                string email = AppSingleton.Instance.SQLiteDB.GetUser().email;
                SupportPage supportPage = new SupportPage(surveyPo, email);
                await Navigation.PushAsync(supportPage);
            });
        }

        protected override void OnDisappearing()
        {
            _stopUpdatingLocation = true;
            // The type arguments must match those used in Subscribe; Position here is the same
            // Plugin.Geolocator type named in full in OnAppearing.
            MessagingCenter.Unsubscribe<Position>(this, "LastKnownLocationUpdated");
            MessagingCenter.Unsubscribe<survey_po>(this, "QuickAdd");
            MessagingCenter.Unsubscribe<survey_po>(this, "ShowPOFullDescription");
            MessagingCenter.Unsubscribe<survey_po>(this, "ShowPOFullInstructions");
            MessagingCenter.Unsubscribe<survey_po>(this, "SupportEmail");
        }

        /// <summary>
        /// Shows the instructions in a modal AlertPage whose Done button pops that modal;
        /// ShowMoreDescription works the same way for ralsavel_description.
        /// </summary>
        private async Task ShowMoreInstructions(survey_po surveyPo) {
            AlertPage alertPage = new AlertPage();
            alertPage.LblTitle.Text = "Instructions";
            alertPage.LblText.Text = surveyPo.instructions;
            alertPage.Button1.Text = "Done";
            alertPage.Button1.Clicked += async (s, a) =>
            {
                await Navigation.PopModalAsync();
            };
            await Navigation.PushModalAsync(alertPage);
        }

        private async Task ShowMoreDescription(survey_po surveyPo) {
            AlertPage alertPage = new AlertPage();
            alertPage.LblTitle.Text = "Description";
            alertPage.LblText.Text = surveyPo.ralsavel_description;
            alertPage.Button1.Text = "Done";
            alertPage.Button1.Clicked += async (s, a) =>
            {
                await Navigation.PopModalAsync();
            };
            await Navigation.PushModalAsync(alertPage);
        }

        async void Handle_ItemTapped(object sender, EventArgs e) {
            TappedEventArgs tappedEventArgs = (TappedEventArgs)e;
            // Parameter is the survey bound through CommandParameter; a row with no bound item is
            // ignored.
            if (tappedEventArgs.Parameter == null) {
                return;
            }

            survey selected_survey = (survey)(tappedEventArgs.Parameter);
            if (selected_survey.id == -100) {
                // The check is strictly greater than 5: 5.0 miles goes straight on, while 12.6
                // miles prompts and shows "13" through the "n0" format.
                if (_distance_away > 5) {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Are you sure this is the correct location? It looks like you're about " + ((decimal)_distance_away).ToString("n0") + " miles away.");
                    sb.AppendLine();
                    sb.AppendLine(_survey_po.formatted_address);
                    if (!await DisplayAlert("Are you sure?", sb.ToString(),"Yes","No")) {
                        return;
                    }
                }

                // The asset row never reaches BeginSurvey, so no visit record is created for it
                // here.
                await Navigation.PushAsync(new AssetPage(_survey_po.id));
                return;
            }

            await BeginSurvey(selected_survey);
        }

        /// <summary>
        /// Fills Surveys in one of two modes: arrival/departure surveys plus the asset row, or
        /// surveys chosen by visibility flags and project ids with a fallback set of defaults.
        /// </summary>
        private void PopulateSurveys() {
            Surveys.Clear();
            if (_has_asset_survey_map) {
                //only arrival and departure surveys, followed by the asset page
                List<survey> surveys = null;
                lock (SQLiteRepository.DbLockObject) {
                    surveys = AppSingleton.Instance.SQLiteDB.conn.Table<survey>().ToList();
                }
                // Here description is read as a comma-separated list of project ids; an empty or
                // null description makes the survey show for every project.
                foreach (survey s in surveys.Where(c => c.arrival_survey || c.departure_survey)) {
                    if (string.IsNullOrEmpty(s.description)) {
                        Surveys.Add(s);
                    } else {
                        try {
                            // Items are compared without trimming, so with project_id 34 the text
                            // "12,34" matches but "12, 34" does not.
                            if ((s.description ?? "").Split(',').ToList().Contains(_survey_po.project_id.ToString())) {
                                Surveys.Add(s);
                            }
                        } catch (Exception) {
                        }
                    }
                }
                // Added after the real surveys so the asset entry is always the last row.
                Surveys.Add(new survey { id = -100, name = "View Site Assets" });
            } else {
                bool found = false;
                //Add to the main forms
                List<survey> surveys = null;
                lock (SQLiteRepository.DbLockObject) {
                    surveys = AppSingleton.Instance.SQLiteDB.conn.Table<survey>().ToList();
                }
                // The flag checks run in order and the first match adds the survey and skips the
                // rest; company_id values 1, 2 and 6 each pair with one flag.
                foreach (survey s in surveys) {
                    if (s.visible_to_all_signage_orders && _survey_po.company_id == 1) {
                        Surveys.Add(s);
                        continue;
                    }
                    if (s.visible_to_all_construction_orders && _survey_po.company_id == 2) {
                        Surveys.Add(s);
                        continue;
                    }
                    if (s.visible_to_all_maintenance_orders && _survey_po.company_id == 6) {
                        Surveys.Add(s);
                        continue;
                    }
                    if (s.visible_to_all_survey_app_pos) {
                        Surveys.Add(s);
                        continue;
                    }
                    string description = s.description ?? "";
                    try {
                        if (description.Split(',').ToList().Contains(_survey_po.project_id.ToString())) {
                            Surveys.Add(s);
                            // found is set only by an explicit project-id match, not by any
                            // visible_to_all flag, so the defaults are still added when only
                            // flagged surveys matched.
                            found = true;
                        }
                    } catch (Exception) {
                    }
                }
                //get the default surveys
                if (!found) {
                    // Defaults are skipped by id when they are already in the list, so a survey
                    // added by a flag is not listed twice.
                    foreach (survey s in surveys.Where(c => c.ralsavel_show_if_program_has_no_surveys).ToList()) {
                        if (!Surveys.Where(c => c.id == s.id).Any()) {
                            Surveys.Add(s);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation when the user is more than 5 miles away, then records the visit
        /// and its blank or default answers before switching to the survey UI.
        /// </summary>
        private async Task BeginSurvey(survey selected_survey) {
            if (_distance_away > 5) {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Are you sure this is the correct location? It looks like you're about " + ((decimal)_distance_away).ToString("n0") + " miles away.");
                sb.AppendLine();
                sb.AppendLine(_survey_po.formatted_address);
                if (!await DisplayAlert("Are you sure?", sb.ToString(),"Yes","No")) {
                    return;
                }
            }

            // With no known position, start_lat and start_lon are stored as null.
            Position lastPosition = LocationService.LastKnownPosition;
            ralsavel_visit_survey form = new ralsavel_visit_survey {
                uuid = Guid.NewGuid().ToString(),
                survey_po_id = _survey_po.id,
                survey_id = selected_survey.id.Value,
                survey_name = selected_survey.name,
                install_city = _survey_po.install_city,
                install_state = _survey_po.install_state,
                formatted_address = _survey_po.formatted_address,
                project_manager_name = _survey_po.project_manager_name,
                project_manager_phone = _survey_po.project_manager_phone,
                project_manager_email = _survey_po.project_manager_email,
                start_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                start_lat = lastPosition == null ? null : (decimal?)lastPosition.Latitude,
                start_lon = lastPosition == null ? null : (decimal?)lastPosition.Longitude,
                total_questions = selected_survey.question_count,
                is_cancelled = false,
            };
            // Platforms other than iOS and Android leave platform unset.
            switch (Device.RuntimePlatform) {
                case Device.iOS:
                    form.platform = "iOS";
                    break;
                case Device.Android:
                    form.platform = "Android";
                    break;
            }

            // The visit row is inserted first; each answer inserted below points to it through
            // form.uuid.
            AppSingleton.Instance.SQLiteDB.conn.InsertSafe(form);

            List<survey_question> surveyQuestions = null;
            lock (SQLiteRepository.DbLockObject) {
                // Loads only the questions whose survey_id matches the tapped survey, and each one
                // becomes one answer row.
                surveyQuestions = AppSingleton.Instance.SQLiteDB.conn.Table<survey_question>().Where(c => c.survey_id == selected_survey.id).ToList();
            }

            foreach (survey_question surveyQuestion in surveyQuestions) {
                ralsavel_visit_survey_answer answer = new ralsavel_visit_survey_answer {
                    uuid = Guid.NewGuid().ToString(),
                    ralsavel_visit_survey_uuid = form.uuid,
                    survey_question_id = surveyQuestion.id.Value,
                    seq_num = surveyQuestion.seq_num,
                    question_text = surveyQuestion.text,
                };
                //support default date/datetime on same day
                if (surveyQuestion.format == "DateOnly" && surveyQuestion.default_answer == "[today]") {
                    answer.answer_string = DateTime.Today.ToString();
                } else if (surveyQuestion.format == "DateTime" && surveyQuestion.default_answer == "[today]") {
                    answer.answer_string = DateTime.Now.ToString();
                } else {
                    answer.answer_string = surveyQuestion.default_answer ?? "";
                }
                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(answer);
            }

            // The main page is replaced instead of pushed, so this page is no longer on the
            // navigation stack; two separate SurveyMenuItemPage instances are built for the same
            // uuid.
            NavigationPage root = new NavigationPage(new MainFlyoutPage(new SurveyMenuItemPage(form.uuid), new SurveyPage(new SurveyMenuItemPage(form.uuid), form, selected_survey, _survey_po), selected_survey.name, "slideout.png"));
            App.Instance.SetMainPage(root);
        }
    }
}
