/*
 * Shows the locally stored sites as a pull-to-refresh list and lets the user search, sort, open a
 * site, read its full description, reach support and see how many finished surveys wait for
 * upload. LoadPOs reads every site row under the shared database lock into AllItems, orders them
 * by distance when a position is known, and binds a copy as Items. Search, sort and removal then
 * change Items, and search and clear rebuild it from AllItems. Messages subscribed in OnAppearing
 * and dropped in OnDisappearing reload the list or the upload label. CreateLargeSurvey builds a
 * finished survey with 25 photo answers, zips it and starts the uploader.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Threading.Tasks;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using Plugin.Geolocator.Abstractions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class POsPage : ContentPage
    {
        /// <summary>
        /// Set once a list load has had a position to compute distances from; until then the sort
        /// sheet offers no distance choices.
        /// </summary>
        private bool canSortByDistance = false;
        /// <summary>
        /// Set when a load ran without a position, so the next location message reloads the list
        /// once to add distances.
        /// </summary>
        private bool needsLocation = false;
        public POsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Site id queued by OpenPOIfExists; zero means nothing is queued, and LoadPOs consumes and
        /// resets it.
        /// </summary>
        private int _survey_po_id_to_load = 0;
        /// <summary>
        /// Whether the queued site should also open its assets page; read only when a queued id is
        /// consumed.
        /// </summary>
        private bool _show_assets_page = false;
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The load is queued on the main thread because it rebinds the list view and may
            // navigate.
            Device.BeginInvokeOnMainThread(() => { LoadPOs(); });
            // Async void call that runs without being awaited, so appearing does not wait for the
            // database count.
            PopulatePendingUploadsLabel();

            MessagingCenter.Subscribe<ralsavel_visit_survey>(this, "UploadCompleted", async (s) =>
            {
                PopulatePendingUploadsLabel();
            });
            
            MessagingCenter.Subscribe<ralsavel_visit_survey>(this, "UploadCompletedWithError", async (s) =>
            {
                PopulatePendingUploadsLabel();
            });

            MessagingCenter.Subscribe<po_added_or_deleted_props>(this, "POsUpdatedFromServer", async (props) =>
            {
                Device.BeginInvokeOnMainThread(() => { LoadPOs(); });
            });

            // Reloads only if the last load lacked a position; the flag is cleared first, so later
            // position updates do not reload the list again.
            MessagingCenter.Subscribe<Position>(this, "LastKnownLocationUpdated", async (p) =>
            {
                if (!needsLocation)
                    return;
                
                needsLocation = false;
                Device.BeginInvokeOnMainThread(() => { LoadPOs(); });
            });

            MessagingCenter.Subscribe<survey_po>(this, "ShowPOFullDescription", async (surveyPo) =>
            {
                await ShowMoreDescription(surveyPo);
            });
            
            MessagingCenter.Subscribe<survey_po>(this, "SupportEmail", async (surveyPo) =>
            {
                // The signed-in user's email is passed so the support page can show or use it with
                // the chosen site.
                var email = AppSingleton.Instance.SQLiteDB.GetUser().email;
                var page = new SupportPage(surveyPo, email);
                await Navigation.PushAsync(page);
            });
        }

        /// <summary>
        /// Shows the site's full description in a modal alert whose single button closes it again.
        /// </summary>
        private async Task ShowMoreDescription(survey_po surveyPo)
        {
            var alert = new AlertPage();
            alert.LblTitle.Text = "Description";
            alert.LblText.Text = surveyPo.ralsavel_description;
            alert.Button1.Text = "Done";
            alert.Button1.Clicked += async (object s, EventArgs a) => {
                await Navigation.PopModalAsync(); // close the existing dialog
            };
  
            // display the dialog
            await Navigation.PushModalAsync(alert);

        }

        protected override void OnDisappearing()
        {
            /*
             * The intent of OnAppearing / OnDisappearing is that the subscriptions and unsubscriptions should
             * mirror each other exactly.  Generally, for this app, that makes sense based on the design.
             */
            MessagingCenter.Unsubscribe<ralsavel_visit_survey>(this, "UploadCompleted");
            // Each name matches a subscription made in OnAppearing, so returning to the page does
            // not add a second handler.
            MessagingCenter.Unsubscribe<ralsavel_visit_survey>(this, "UploadCompletedWithError");
            MessagingCenter.Unsubscribe<po_added_or_deleted_props>(this, "POsUpdatedFromServer");
            MessagingCenter.Unsubscribe<Position>(this, "LastKnownLocationUpdated");

            MessagingCenter.Unsubscribe<survey_po>(this, "ShowPOFullDescription");
            MessagingCenter.Unsubscribe<survey_po>(this, "SupportEmail");
        }

        /// <summary>
        /// Full unfiltered site list from the last load; search and clear rebuild Items from it.
        /// </summary>
        public List<survey_po> AllItems { get; set; }
        /// <summary>
        /// Bound to the list view; it holds the current filtered or sorted view, not always every
        /// site.
        /// </summary>
        public ObservableCollection<survey_po> Items { get; set; }

        /// <summary>
        /// Rebuilds both site lists from the database and rebinds the list view, then opens a site
        /// queued by OpenPOIfExists.
        /// </summary>
        private void LoadPOs()
        {
            user user = null;
            var tries = 0;
            var isTesterEmailAddress = false;
            // Retries the user lookup up to 10 times, 100 ms apart, for about one second in all. A
            // null user makes the email check throw, so it is caught and retried. If all tries
            // fail, the load continues with the trash icon hidden.
            while (user == null && tries < 10)
            {
                try
                {
                    user = AppSingleton.Instance.SQLiteDB.GetUser();
                    isTesterEmailAddress = user.email.EndsWith("@gardavo.com") || user.email.EndsWith("@lorvolor.com");
                }
                catch (Exception ex)
                {
                    Task.Delay(100).Wait();
                    tries++;
                }
            }

            // The table read shares the repository lock with other database work in the app.
            lock (SQLiteRepository.DbLockObject)
            {
                AllItems = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().ToList();
            }

            foreach (var p in AllItems)
            {
                // Every site gets the same flag, derived from the user's email domain.
                p.show_trash_icon = isTesterEmailAddress;
            }

            var lkp = LocationService.LastKnownPosition;
            if (lkp != null)
            {
                // Sites without both coordinates keep whatever distance value they already had and
                // are skipped.
                foreach (var p in AllItems.Where(c => c.lat.HasValue && c.lon.HasValue))
                {
                    p.distance_away =
                        LocationService.DistanceAway((double) p.lat.Value, (double) p.lon.Value, lkp.Latitude,
                            lkp.Longitude);
                }

                // Nearest sites come first by default whenever a position is known.
                AllItems = AllItems.OrderBy(c => c.distance_away).ToList();
                Items = new System.Collections.ObjectModel.ObservableCollection<survey_po>(AllItems);
                canSortByDistance = true;
            }
            else
            {
                needsLocation = true;
                Items = new System.Collections.ObjectModel.ObservableCollection<survey_po>(AllItems);
            }

            lstPOs.ItemsSource = Items;
            
            // The page title depends on which web service address the build points to.
            if (WebServiceConstants.URL.Contains("gardavo-sql-dev"))
                this.Title = "TEST SYSTEM - SITE LIST";
            else
                this.Title = "Vantage Point - Site List";
            // A new command object is assigned on each load, since the property getter builds one
            // per read.
            lstPOs.RefreshCommand = RefreshCommand;

            if (_survey_po_id_to_load > 0)
            {
                var survey_po_id = _survey_po_id_to_load;
                // Cleared before navigating, so a later reload does not open the same site again.
                _survey_po_id_to_load = 0;
                var spo = Items.Where(c => c.id == survey_po_id).FirstOrDefault();
                if (spo != null)
                {
                    // A null distance is passed here, while a tapped row passes its computed
                    // distance.
                    var ssp = new StartSurvey(this, survey_po_id, null);
                    Navigation.PushAsync(ssp);
                    // The assets page is requested right after the push is started, without
                    // waiting for the push to finish.
                    if (_show_assets_page)
                        ssp.ShowAssetsPage();
                }
            }
        }

        /// <summary>
        /// Only queues the request; the site opens on the next LoadPOs, and only if its id is in
        /// the loaded list.
        /// </summary>
        public void OpenPOIfExists(int survey_po_id, bool show_assets_page)
        {
            _survey_po_id_to_load = survey_po_id;
            _show_assets_page = show_assets_page;
        }

        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null) return;
            ((ListView)sender).SelectedItem = null; //clear selection
            var spo = (survey_po)e.Item;
            await Navigation.PushAsync(new StartSurvey(this, spo.id, spo.distance_away));
        }
        
        
        /// <summary>
        /// Starts a server sync unless one is already running, and stops the pull-to-refresh
        /// spinner when a sync reports completion.
        /// </summary>
        public async Task RefreshData()
        {
            var app = App.Instance;

            if (SyncStatusChanged == null)
            {
                // Built once and reused, so the same delegate can be passed to all three
                // subscriptions. On a completed or completed-with-error status it drops all three
                // and ends the spinner on the main thread.
                SyncStatusChanged = (ds) =>
                {
                    if (ds.current_status == download_sync_status.COMPLETED ||
                        ds.current_status == download_sync_status.COMPLETED_WITH_ERROR)
                    {
                        MessagingCenter.Unsubscribe<download_sync>(this, "SyncStatusChanged");
                        MessagingCenter.Unsubscribe<download_sync>(this, "SyncCompleted");
                        MessagingCenter.Unsubscribe<download_sync>(this, "SyncCompletedWithError");
                        Device.BeginInvokeOnMainThread(() => { lstPOs.IsRefreshing = false; });
                    }
                };
            }

            // Subscribing before the sync starts means completion is seen even for a sync already
            // in progress, since the handler then ends the spinner.
            MessagingCenter.Subscribe<download_sync>(this, "SyncStatusChanged", SyncStatusChanged);
            MessagingCenter.Subscribe<download_sync>(this, "SyncCompleted", SyncStatusChanged);
            MessagingCenter.Subscribe<download_sync>(this, "SyncCompletedWithError", SyncStatusChanged);
            if (!app.Syncing)
                await app.SyncNow();
        }

        /// <summary>
        /// Shared handler for all sync status messages, created lazily by RefreshData.
        /// </summary>
        private Action<download_sync> SyncStatusChanged;

        /// <summary>
        /// Removes a site by id from both the shown list and the full list, so a later search or
        /// clear does not bring it back. An id in neither list is ignored.
        /// </summary>
        public void RemovePOFromList(int sp_id)
        {
            if (Items.Where(c => c.id == sp_id).Any())
            {
                var sp = Items.Where(c => c.id == sp_id).First();
                Items.Remove(sp);
            }
            if (AllItems.Where(c => c.id == sp_id).Any())
            {
                var sp = AllItems.Where(c => c.id == sp_id).First();
                AllItems.Remove(sp);
            }
        }

        public ICommand RefreshCommand
        {
            // Each read returns a new command that runs RefreshData.
            get { return new Command(async () => await RefreshData()); }
        }

        public void RefreshListView()
        {
            // Starts the list's refresh on the main thread, which shows the spinner and raises its
            // refresh command.
            Device.BeginInvokeOnMainThread(() => lstPOs.BeginRefresh());
        }

        public void HideMasterPage()
        {
        }

        /// <summary>
        /// Filters the full list by a case-insensitive substring of each site's search string. For
        /// example, "spring" matches a site whose search string contains "Springfield". An empty
        /// box restores every site as a new bound collection; otherwise matches go into the cleared
        /// collection already bound.
        /// </summary>
        private void txtSearch_BufferedTextChanged(object sender, EventArgs e)
        {
            var txt = txtSearch.Text;
            Items.Clear();
            if (string.IsNullOrEmpty(txt))
            {
                Items = new System.Collections.ObjectModel.ObservableCollection<survey_po>(AllItems);
                lstPOs.ItemsSource = Items;
            }
            else
            {
                foreach (var i in AllItems.Where(c =>
                    c.SearchString.IndexOf(txt, StringComparison.OrdinalIgnoreCase) > -1))
                {
                    Items.Add(i);
                }
            }
        }

        /// <summary>
        /// Resets the search box and rebinds a fresh collection holding every site.
        /// </summary>
        private void lblClear_Tapped(object sender, EventArgs e)
        {
            txtSearch.Text = "";
            Items.Clear();
            Items = new System.Collections.ObjectModel.ObservableCollection<survey_po>(AllItems);
            lstPOs.ItemsSource = Items;
        }

        private async void lblSortIcon_Tapped(object sender, EventArgs e)
        {
            //show action sheet
            var actionChoices = new List<string>();
            // Distance choices appear only after a load that had a position.
            if (canSortByDistance)
            {
                actionChoices.Add("Distance (Nearest)");
                actionChoices.Add("Distance (Farthest)");
            }

            actionChoices.Add("City (A-Z)");
            actionChoices.Add("City (Z-A)");
            actionChoices.Add("State (A-Z)");
            actionChoices.Add("State (Z-A)");

            // A dismissed sheet can return null, and the cancel button returns its own text; both
            // leave the order unchanged.
            var choice = await DisplayActionSheet("Sort by…", "Cancel", null, actionChoices.ToArray());
            if (string.IsNullOrEmpty(choice) || choice == "Cancel")
                return;

            SortList(choice);
        }

        /// <summary>
        /// Sorts only the rows now shown, so a search filter is kept, then refills the bound
        /// collection in place so the list view updates.
        /// </summary>
        private void SortList(string action)
        {
            var ls = new List<survey_po>();
            switch (action)
            {
                case "Distance (Nearest)":
                    ls.AddRange(Items.OrderBy(c => c.distance_away));
                    break;
                case "Distance (Farthest)":
                    ls.AddRange(Items.OrderByDescending(c => c.distance_away));
                    break;
                case "City (A-Z)":
                    ls.AddRange(Items.OrderBy(c => c.install_city));
                    break;
                case "City (Z-A)":
                    ls.AddRange(Items.OrderByDescending(c => c.install_city));
                    break;
                case "State (A-Z)":
                    ls.AddRange(Items.OrderBy(c => c.install_state));
                    break;
                case "State (Z-A)":
                    ls.AddRange(Items.OrderByDescending(c => c.install_state));
                    break;
            }

            Items.Clear();
            foreach (var i in ls)
                Items.Add(i);
        }

        /// <summary>
        /// Counts surveys waiting to upload: not cancelled, no server end timestamp, finished (end
        /// time above zero) and already zipped. It then shows or hides the banner.
        /// </summary>
        private async void PopulatePendingUploadsLabel()
        {
            var pending_survey_uploads = 0;
            var gotValue = false;
            // The query is retried every 100 ms until it succeeds, with no limit on tries.
            while (!gotValue)
            {
                try
                {
                    // The count runs on a worker thread under the shared database lock, so the UI
                    // thread does not block on it.
                    await Task.Run(() =>
                    {
                        lock (SQLiteRepository.DbLockObject)
                        {
                            pending_survey_uploads = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey>()
                                .Where(c => c.is_cancelled == false && c.ws_end_ts == null && c.end_datetime > 0 && c.zip_path != null)
                                .ToList().Count;
                        }

                        gotValue = true;
                    });
                }
                catch (Exception ex)
                {
                    await Task.Delay(100);
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Zero hides the banner and its box. One uses singular wording, and any other
                    // count is spelled out, e.g. 3 gives "There are 3 pending survey uploads."
                    if (pending_survey_uploads == 0)
                    {
                        layoutPendingUploads.IsVisible = false;
                        boxPendingUploads.IsVisible = false;
                    }
                    else
                    {
                        layoutPendingUploads.IsVisible = true;
                        boxPendingUploads.IsVisible = true;
                        if (pending_survey_uploads == 1)
                            lblPendingUploads.Text = "There is 1 pending survey upload.";                       
                        else
                            lblPendingUploads.Text = "There are " + pending_survey_uploads + " pending survey uploads.";
                    }
                }
                catch (Exception ex)
                {
                    //probably some weird timing on the UI thread; we'll try again next time.
                }
            });
        }

        /// <summary>
        /// Tapping the banner opens the sync status page.
        /// </summary>
        private async void lblPendingUploads_Tapped(object sender, EventArgs e)
        {
           var ssp = new SyncStatusPage();
           await Navigation.PushAsync(ssp);
        }

        /// <summary>
        /// Builds a completed survey for a fixed site and survey with 25 photo answers, all using
        /// the same embedded image, and queues it for upload. The loading overlay is shown
        /// throughout and hidden in finally, and any failure shows an alert.
        /// </summary>
        public async Task CreateLargeSurvey()
        {
            LoadingOverlay.IsVisible = true;
            try
            {
                var resourceName = "RalsaVel.ImageResources.5mb.jpg";

                var assembly = typeof(POsPage).GetTypeInfo().Assembly;
                byte[] streamBytes;
                // The whole embedded image is read once into memory and written out for every
                // answer.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    var streamLength = stream.Length;
                    streamBytes = new byte[streamLength];
                    stream.Read(streamBytes, 0, (int)streamLength);
                }

                // One position is read here and used for both the start and the end coordinates.
                Position pos = LocationService.LastKnownPosition;
                string guid = Guid.NewGuid().ToString();
                var Survey = new ralsavel_visit_survey()
                {
                    uuid = guid,
                    survey_po_id = 100522,
                    survey_id = 311,
                    survey_name = "Test Large Survey",
                    install_city = "Sampleville",
                    install_state = "IL",
                    formatted_address = "100 Sample St, Sampleville, IL 60000, USA",
                    project_manager_name = "Test Manager",
                    project_manager_phone = "(555) 010-0100",
                    project_manager_email = "test.manager@sample.example",
                    start_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                    start_lat = (decimal?)pos?.Latitude,
                    start_lon = (decimal?)pos?.Longitude,
                    total_questions = 25,
                    is_cancelled = false,
                };

                // Platforms other than iOS and Android leave the platform field unset.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        Survey.platform = "iOS";
                        break;
                    case Device.Android:
                        Survey.platform = "Android";
                        break;
                }

                var Answers = new List<ralsavel_visit_survey_answer>();
                // The survey row is inserted before its answers, which refer to it by uuid.
                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(Survey);
                // Runs for i from 1 to 25, matching total_questions; seq_num and the question id
                // both follow i.
                for (int i = 1; i < 26; i++)
                {
                    var answer = new ralsavel_visit_survey_answer()
                    {
                        uuid = Guid.NewGuid().ToString(),
                        ralsavel_visit_survey_uuid = Survey.uuid,
                        survey_question_id = 12516 + i, //magic number from old question mappings
                        seq_num = i,
                        question_text = "Photo " + i
                    };

                    var photoPath = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(Survey.uuid),
                        answer.uuid + ".jpg");
                    // Any existing file at this path is deleted first so the new image replaces
                    // it.
                    AppSingleton.Instance.DeleteFile(photoPath); //we just want to make sure we replace this photo;
                    AppSingleton.Instance.SaveBytesToPath(streamBytes, photoPath);
                    var loc = LocationService.LastKnownPosition;
                    var locLastUpdatedOn = LocationService.LastKnownPositionUpdatedOn;

                    answer.photo_path = photoPath;
                    answer.answered_on = DateTimeUtil.GetMillisSinceEpoch();
                    answer.photo_orientation = 0;
                    answer.lat = (decimal?)loc?.Latitude;
                    answer.lon = (decimal?)loc?.Longitude;
                    answer.accuracy = loc?.Accuracy;
                    answer.loc_last_upd_on = locLastUpdatedOn;
                    answer.heading_magnetic_north = CompassService.LastKnownHeading;
                    answer.heading_last_upd_on = CompassService.LastKnownHeadingUpdatedOn;
                    answer.adjusted_lat = null;
                    answer.adjusted_lon = null;
                    answer.adjusted_heading_magnetic_north = null;
                    answer.adjusted_on = null;
                    answer.adjusted_by = null;
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(answer);
                    Answers.Add(answer);
                }

                // Setting an end time above zero, together with the zip path set later, is what
                // makes the survey count as a pending upload.
                Survey.end_datetime = DateTimeUtil.GetMillisSinceEpoch();
                Survey.end_lat = (decimal?)pos?.Latitude;
                Survey.end_lon = (decimal?)pos?.Longitude;
                // Each group of device details is filled in its own try, so a failure leaves only
                // those fields unset and the survey is still built.
                try
                {
                    Survey.app_version = CrossDeviceInfo.Current.AppVersion;
                }
                catch (Exception ex)
                {
                }

                try
                {
                    Survey.time_zone = AppSingleton.Instance.GetTimeZone();
                }
                catch (Exception ex)
                {
                }

                try
                {
                    var di = AppSingleton.Instance.GetDeviceInfo(); //causes a NullReferenceException on iPad Pro (1st Gen)
                    Survey.battery_level = di.BatteryLevel;
                    Survey.battery_state = di.BatteryState;
                    Survey.power_source = di.PowerSource;
                    Survey.model = di.Model;
                    Survey.manfacturer = di.Manufacturer;
                    Survey.device_name = di.Name;
                    Survey.device_version = di.Version;
                    Survey.device_version_number = di.VersionNumber;
                    Survey.idiom = di.Idiom;
                }
                catch (Exception ex)
                {
                }

                // The upload payload copies the survey's fields and carries every answer.
                var serialized_survey = new serialized_survey()
                {
                    uuid = Survey.uuid,
                    email = AppSingleton.Instance.SQLiteDB.GetUser().email,
                    survey_po_id = Survey.survey_po_id,
                    survey_id = Survey.survey_id,
                    survey_name = Survey.survey_name,
                    start_datetime = Survey.start_datetime.Value,
                    start_lat = Survey.start_lat,
                    start_lon = Survey.start_lon,
                    end_datetime = Survey.end_datetime.Value,
                    end_lat = Survey.end_lat,
                    end_lon = Survey.end_lon,
                    platform = Survey.platform,
                    location_id = Survey.location_id,
                    asset_line_no = Survey.asset_line_no,
                    new_asset_uuid = Survey.new_asset_uuid,
                    app_version = Survey.app_version,
                    time_zone = Survey.time_zone,
                    battery_level = Survey.battery_level,
                    battery_state = Survey.battery_state,
                    power_source = Survey.power_source,
                    model = Survey.model,
                    manfacturer = Survey.manfacturer,
                    device_name = Survey.device_name,
                    device_version = Survey.device_version,
                    device_version_number = Survey.device_version_number,
                    idiom = Survey.idiom,
                    answers = new List<ralsavel_visit_survey_answer>()
                };
                serialized_survey.answers.AddRange(Answers);
                var serializedContent = JsonConvert.SerializeObject(serialized_survey);

                // The JSON file goes inside the survey's own photo folder, so it is included in
                // the zip made next.
                var jsonSaveFolder =
                    Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(Survey.uuid), Survey.uuid + ".json");

                AppSingleton.Instance.WriteJsonFile(serializedContent, jsonSaveFolder);

                // The folder is zipped into the base photo directory, named by the survey uuid.
                AppSingleton.Instance.CompressFolder(AppSingleton.Instance.GetAbsolutePhotoDirectory(Survey.uuid),
                    Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(""), Survey.uuid + ".zip"));

                Survey.zip_path = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(""),
                    Survey.uuid + ".zip");

                // Saves the end fields, device details and zip path onto the row inserted earlier.
                AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(Survey);

                // The loose photo files are deleted once they are inside the zip.
                var paths = Answers.Where(c => !string.IsNullOrEmpty(c.photo_path)).Select(c => c.photo_path).ToList();
                foreach (var path in paths)
                {
                    var fixedPath = AppSingleton.Instance.FixLibraryPathiOS(path);
                    AppSingleton.Instance.DeleteFile(fixedPath);
                }

                // Started only after the zip path is saved, so the uploader can find this survey.
                UploadService.StartUploads();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Whoops!", "Something went wrong. Please try again and please submit a ticket if this keeps happening!", "Got it!");
            }
            finally
            {
                LoadingOverlay.IsVisible = false;
            }
        }
    }
}
