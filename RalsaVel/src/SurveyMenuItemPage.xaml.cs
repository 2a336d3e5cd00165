/*
 * Shows one checklist visit's details in a menu page and lets the user call or mail the project
 * manager, pause or cancel the checklist, or open support. The constructor loads the visit survey
 * row by uuid, then its survey_po and survey rows by the ids stored on it, fills the labels and
 * attaches tap handlers. Pausing and cancelling write a flag to the visit row, rebuild the app's
 * main page around a new site list, and ask that list to reopen the same PO. Cancelling also
 * deletes the photo files of the visit's answers.
 */
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyMenuItemPage : ContentPage
    {
        /// <summary>
        /// Null when no row matches the uuid; the two fields below are only looked up when this one
        /// was found.
        /// </summary>
        ralsavel_visit_survey _visit_survey;
        survey_po _survey_po;
        survey _survey;

        public SurveyMenuItemPage(string ralsavel_visit_survey_uuid)
        {
            // All three reads share one hold of the lock, so the visit row and the rows it points
            // to are fetched together.
            lock (SQLiteRepository.DbLockObject)
            {
                _visit_survey = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey>().Where(c => c.uuid == ralsavel_visit_survey_uuid).FirstOrDefault();

                if (_visit_survey != null)
                {
                    // These two queries depend on survey_po_id and survey_id from the visit row,
                    // which is why they sit inside the null check.
                    _survey_po = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Where(c => c.id == _visit_survey.survey_po_id).FirstOrDefault();
                    _survey = AppSingleton.Instance.SQLiteDB.conn.Table<survey>().Where(c => c.id == _visit_survey.survey_id).FirstOrDefault();
                }
            }

            // The labels and icons used below are created here, so no control may be touched
            // before this call.
            InitializeComponent();

            BindingContext = this;

            // A missing row leaves these labels empty; the null check below then cancels.
            lblSurveyProgramName.Text = _survey_po?.program_name;
            lblSurveyName.Text = _survey?.name;
            lblSurveyAddress.Text = _survey_po?.formatted_address;
            // A null name still shows "PM: ", because concatenating null in C# adds an empty
            // string.
            lblProjectManagerName.Text = "PM: " + _survey_po?.project_manager_name;
            lblPhone.Text = _survey_po?.project_manager_phone;
            lblEmail.Text = _survey_po?.project_manager_email;

            // CancelSurvey is called without await, so the constructor continues while it runs;
            // it marks _visit_survey cancelled when that row exists.
            if (_visit_survey == null || _survey == null || _survey_po == null)
            {
                CancelSurvey();
            }

            // These recognizers are added alongside the Call and Email bindings declared in XAML,
            // so one tap can fire both the XAML command and this one. The BindingContext is this
            // page, which has no phone, email, Call or Email members shown. Like the mail handlers
            // below, the phone handlers are only attached when a number is present.
            if (!string.IsNullOrWhiteSpace(_survey_po?.project_manager_phone))
            {
                lblPhone.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() =>
                    {
                        // The Task from OpenAsync is discarded, since the Command delegate is
                        // synchronous; a failure to open the dialer is not observed here.
                        Xamarin.Essentials.Launcher.OpenAsync(new Uri(string.Format("tel:{0}", _survey_po.project_manager_phone)));
                    }),
                });

                iconPhone.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() =>
                    {
                        Xamarin.Essentials.Launcher.OpenAsync(new Uri(string.Format("tel:{0}", _survey_po.project_manager_phone)));
                    }),
                });
            }

            // The mail handlers are only attached when an address is present.
            if (!string.IsNullOrWhiteSpace(_survey_po?.project_manager_email))
            {
                lblEmail.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() =>
                    {
                        // WebUtility.UrlEncode turns spaces into '+', which is then swapped for
                        // %20; a literal '+' has already become %2B, so only spaces change. A
                        // subject of "Site visit" becomes "Site+visit" and then "Site%20visit".
                        Xamarin.Essentials.Launcher.OpenAsync(new Uri(string.Format("mailto:{0}?subject={1}&body={2}",
                            _survey_po.project_manager_email,
                            WebUtility.UrlEncode(_survey_po.GetEmailSubject()).Replace("+", "%20"),
                            WebUtility.UrlEncode(_survey_po.GetEmailBody()).Replace("+", "%20"))));
                    }),
                });

                iconEmail.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(() =>
                    {
                        Xamarin.Essentials.Launcher.OpenAsync(new Uri(string.Format("mailto:{0}?subject={1}&body={2}",
                            _survey_po.project_manager_email,
                            WebUtility.UrlEncode(_survey_po.GetEmailSubject()).Replace("+", "%20"),
                            WebUtility.UrlEncode(_survey_po.GetEmailBody()).Replace("+", "%20"))));
                    }),
                });
            }
        }

        /// <summary>
        /// async void because it is an event handler; only the Yes answer leads to CancelSurvey,
        /// which changes the main page.
        /// </summary>
        public async void CancelSurvey_Tapped(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert("Are you sure?", "Are you sure you want to cancel this checklist? You will lose all of your answers.", "Yes", "No");

            if (answer)
            {
                await CancelSurvey();
                return;
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Same confirm-then-act pattern as the cancel handler; only the Yes answer reaches
        /// PauseSurvey.
        /// </summary>
        public async void PauseSurvey_Tapped(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert("Are you sure?", "Are you sure you want to pause this checklist? You will be able to access this checklist in the main menu under \"My Paused Checklists.\"", "Yes", "No");

            if (answer)
            {
                await PauseSurvey();
                return;
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Reads the signed-in user's email from the local database and pushes a SupportPage built
        /// from it and the PO row, which may be null if no row was found.
        /// </summary>
        public async void ContactSupport_Tapped(object sender, EventArgs e)
        {
            var userEmail = AppSingleton.Instance.SQLiteDB.GetUser().email;
            var contactPage = new SupportPage(_survey_po, userEmail);
            await Navigation.PushAsync(contactPage);
        }

        /// <summary>
        /// Type is an int cast to IconMenuItemType; a value that matches none of the three cases
        /// leaves the switch and does nothing.
        /// </summary>
        async void SurveyPage_MenuItemSelected(object sender, MenuItemSelectedEventArgs args)
        {
            switch ((IconMenuItemType)args.MenuItem.Type)
            {
                case IconMenuItemType.Call:
                    {
                        // Like the tap handlers, the menu dials or mails only when there is a
                        // number or an address.
                        if (string.IsNullOrWhiteSpace(_survey_po?.project_manager_phone))
                        {
                            break;
                        }
                        // As in the tap handlers, the launch is not awaited.
                        Launcher.OpenAsync(new Uri(string.Format("tel:{0}", _survey_po.project_manager_phone)));
                        break;
                    }

                case IconMenuItemType.Email:
                    {
                        if (string.IsNullOrWhiteSpace(_survey_po?.project_manager_email))
                        {
                            break;
                        }
                        Launcher.OpenAsync(new Uri(string.Format("mailto:{0}?subject={1}&body={2}",
                            _survey_po.project_manager_email,
                            WebUtility.UrlEncode(_survey_po.GetEmailSubject()).Replace("+", "%20"),
                            WebUtility.UrlEncode(_survey_po.GetEmailBody()).Replace("+", "%20"))));
                        break;
                    }

                // Uses the same prompt and outcome as CancelSurvey_Tapped.
                case IconMenuItemType.Cancel:
                    {
                        bool answer = await DisplayAlert("Are you sure?", "Are you sure you want to cancel this checklist? You will lose all of your answers.", "Yes", "No");

                        if (answer)
                        {
                            await CancelSurvey();
                            return;
                        }
                        else
                        {
                            return;
                        }
                    }
            }
        }

        /// <summary>
        /// Runs to completion synchronously because it contains no await. Order matters: the flag
        /// is written first, then the main page is replaced, and only then is the new POsPage told
        /// which PO to open.
        /// </summary>
        public async Task PauseSurvey()
        {
            // Setting the flag and saving it keeps the row for later rather than removing it.
            _visit_survey.is_paused = true;

            AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(_visit_survey);

            POsPage pageToReload = new POsPage();
            // A fresh POsPage is kept in a local so the same instance placed in the flyout can be
            // told afterwards which PO to open.
            App.Instance.SetMainPage(new NavigationPage(new MainFlyoutPage(new POMenuItemPage(), pageToReload, "Vantage Point - Site List", "slideout.png")));

            if (_survey_po != null)
            {
                var hasAssetIdentified = (_visit_survey.asset_line_no != null && _visit_survey.asset_line_no > 0) || !string.IsNullOrEmpty(_visit_survey.new_asset_uuid);
                pageToReload.OpenPOIfExists(_survey_po.id, hasAssetIdentified);
            }
        }

        /// <summary>
        /// Marks the visit cancelled, deletes the photo files of its answers, then resets
        /// navigation the same way PauseSurvey does.
        /// </summary>
        public async Task CancelSurvey()
        {
            // Starting from an empty list lets the photo loop below do nothing when there is no
            // visit row.
            var visit_survey_answers = new List<ralsavel_visit_survey_answer>();

            // With no visit survey row there is nothing to mark or delete; only the site list is
            // shown.
            if (_visit_survey != null)
            {
                _visit_survey.is_cancelled = true;

                AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(_visit_survey);

                lock (SQLiteRepository.DbLockObject)
                {
                    // ToList runs the query while the lock is held, so the loop below works on a
                    // finished list after the lock is released.
                    visit_survey_answers = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey_answer>().Where(c => c.ralsavel_visit_survey_uuid == _visit_survey.uuid).ToList();
                }
            }

            foreach (var answer in visit_survey_answers)
            {
                // Answers without a photo path are skipped; only non-empty paths are passed to
                // DeleteFile.
                if (!string.IsNullOrEmpty(answer.photo_path))
                {
                    AppSingleton.Instance.DeleteFile(answer.photo_path);
                }
            }

            // Same rebuild of the main page as in PauseSurvey, so both actions leave the user on
            // the site list.
            POsPage pageToReload = new POsPage();
            App.Instance.SetMainPage(new NavigationPage(new MainFlyoutPage(new POMenuItemPage(), pageToReload, "Vantage Point - Site List", "slideout.png")));

            if (_survey_po != null)
            {
                var hasAssetIdentified = (_visit_survey.asset_line_no != null && _visit_survey.asset_line_no > 0) || !string.IsNullOrEmpty(_visit_survey.new_asset_uuid);
                pageToReload.OpenPOIfExists(_survey_po.id, hasAssetIdentified);
            }
        }

        /// <summary>
        /// Carries the menu item that was chosen to SurveyPage_MenuItemSelected.
        /// </summary>
        public class MenuItemSelectedEventArgs
        {
            public IconMenuItem MenuItem { get; set; }
        }

        public delegate void MenuItemSelectedEventHandler(object sender, MenuItemSelectedEventArgs args);

        /// <summary>
        /// Type holds the integer that the menu handler casts to IconMenuItemType; Title and Icon
        /// are not read by the code in this page.
        /// </summary>
        public class IconMenuItem
        {
            public int Type { get; set; }
            public string Title { get; set; }
            public string Icon { get; set; }
        }
    }
}
