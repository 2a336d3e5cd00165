/*
 * A side menu page: the constructor reads the first stored user's first name under the shared
 * database lock, builds the welcome text, binds the page to itself and wires a hidden logo-tap
 * counter. Most tap handlers push another page onto the navigation stack; others refresh the site
 * list in the flyout's detail, reset load markers and restart the initial load, or copy photo
 * files. The copy handler works off the UI thread and posts label changes back through
 * BeginInvokeOnMainThread, using the label's own text as its busy flag.
 */
using Plugin.DeviceInfo;
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class POMenuItemPage : ContentPage
    {
        public string welcome { get; set; }

        /// <summary>
        /// Read once when the page is built, so it does not change while the page lives.
        /// </summary>
        public string appVersion { get; set; } = "App Version " + CrossDeviceInfo.Current.AppVersion;

        /// <summary>
        /// Counts logo taps; it keeps growing after the hidden item is shown.
        /// </summary>
        private int tapCnt = 0;

        /// <summary>
        /// Makes the hidden item's reveal happen at most once.
        /// </summary>
        private bool showedEmailDBMenuItem = false;

        public POMenuItemPage()
        {
            //get user's name in DB
            String name = null;
            lock (RalsaVel.DataRepositories.SQLiteRepository.DbLockObject)
            {
                // Takes the first row of the user table, so at least one user row must already
                // exist when this page is built.
                name = AppSingleton.Instance.SQLiteDB.conn.Table<Models.user>().First().first_name;
            }

            InitializeComponent();

            // For a first name of "Sam" this gives "Welcome, Sam!"; a null or empty name gives
            // "Welcome!".
            welcome = string.IsNullOrEmpty(name) ? "Welcome!" : "Welcome, " + name + "!";
            // Set after welcome has its value, because these plain properties raise no change
            // notice and bindings read them only when the context is applied.
            BindingContext = this;

            ConfigureDevMenu();
        }

        private void SignOut_Tapped(object sender, EventArgs e)
        {
            App.Instance.ForceLogin();
        }

        private void SyncStatus_Tapped(object sender, EventArgs e)
        {
            SyncStatusPage page = new SyncStatusPage();
            Navigation.PushAsync(page);
        }

        private void UpdateSiteList_Tapped(object sender, EventArgs e)
        {
            // The site list that is shown is the root of the flyout's detail.
            POsPage poListPage = ((Parent as FlyoutPage)?.Detail as NavigationPage)?.RootPage as POsPage;
            // If the parent is not a flyout, or its detail is not a navigation page rooted at a
            // POsPage, the chain yields null and nothing is refreshed.
            poListPage?.RefreshListView();
        }

        private void PausedChecklists_Tapped(object sender, EventArgs e)
        {
            int count = 0;
            lock (RalsaVel.DataRepositories.SQLiteRepository.DbLockObject)
            {
                //count not ended, not canceled, and paused checklists
                count = AppSingleton.Instance.SQLiteDB.conn.Table<Models.ralsavel_visit_survey>().Where(c => c.end_datetime == null && c.is_cancelled == false && c.is_paused == true).Count();
            }

            // With no paused checklists, an alert explains pausing and the handler returns without
            // opening the paused list.
            if (count == 0)
            {
                StringBuilder message = new StringBuilder();
                message  .AppendLine("You don't have any paused checklists.")
                         .AppendLine()
                         .Append("By the way, did you know you can pause a checklist and return to it later? This allows you ")
                         .Append("to start a new checklist before you finish the old one. Try the \"Pause Checklist\" menu option ")
                         .Append("next time you're in a checklist and need to put it on hold.");
                DisplayAlert("No Paused Checklists", message.ToString(), "Ok");
                return;
            }

            //open paused tab
            PausedSurveysPage page = new PausedSurveysPage();
            Navigation.PushAsync(page);
        }

        private void PastSurveys_Tapped(object sender, EventArgs e)
        {
            PastSurveysPage page = new PastSurveysPage();
            Navigation.PushAsync(page);
        }

        private void EmailSupport_Tapped(object sender, EventArgs e)
        {
            SupportPage page = new SupportPage(null, AppSingleton.Instance.SQLiteDB.GetUser().email);
            Navigation.PushAsync(page);
        }

        private void Settings_Tapped(object sender, EventArgs e)
        {
            SettingsPage page = new SettingsPage();
            Navigation.PushAsync(page);
        }

        private void ShowDeviceLog_Tapped(object sender, EventArgs e)
        {
            // Shown modally, so it covers the current navigation stack.
            Navigation.PushModalAsync(new LoggerPage());
        }

        private void ReloadAllData_Tapped(object sender, EventArgs e)
        {
            // Clears both load flags and sets the pos and survey sync times to zero, then replaces
            // the main page with InitialLoadPage so loading starts again.
            Models.app_settings.SetValue("GotFtpData", "");
            Models.app_settings.SetValue("PreloadData", "");
            Util.LastSyncTimeUtil.SetLastSyncTimeForType("pos", 0);
            Util.LastSyncTimeUtil.SetLastSyncTimeForType("survey", 0);

            App.Instance.SetMainPage(new InitialLoadPage());
        }

        private void CopyFiles_Tapped(object sender, EventArgs e)
        {
            // The async work is wrapped in a Command and run at once by Execute, which returns
            // without waiting for the copy to finish.
            Command command = new Command(async () =>
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    await AppSingleton.Instance.RequestFileWritePermissions();
                }

                //do not accept another request
                if (!lblCopyFilesToPublicDir.Text.Equals("Copy Files To Public Dir")) return;

                lblCopyFilesToPublicDir.TextColor = Color.FromRgb(131, 185, 252);
                lblCopyFilesToPublicDir.Text = "Copying files…";
                await Task.Delay(1000);

                await Task.Run(() =>
                {
                    string publicSurveyDir = AppSingleton.Instance.GetPublicSurveyDirectory();
                    string destDirName = "Full Copy " + DateTime.Now.ToString("yyyyMMdd");
                    string destDirPath = System.IO.Path.Combine(publicSurveyDir, destDirName);

                    int count = 0;
                    // If the dated folder already exists, suffixes are tried from the base path
                    // each time, so they never stack: "Full Copy <date> 01", then "Full Copy
                    // <date> 02", until a free name is found.
                    if (AppSingleton.Instance.DirectoryExists(destDirPath))
                    {
                        string uniqueDirPath = destDirPath;
                        while (AppSingleton.Instance.DirectoryExists(uniqueDirPath))
                        {
                            count++;
                            uniqueDirPath = destDirPath;
                            uniqueDirPath += " " + count.ToString().PadLeft(2, '0');
                        }
                        destDirPath = uniqueDirPath;
                    }

                    // Copies from the photo root to the chosen folder; the returned flag chooses
                    // between the done and denied messages.
                    bool success = AppSingleton.Instance.CopyAllFilesFromOneDirToAnotherExcludingEmptyFolders(AppSingleton.Instance.GetAbsolutePhotoDirectory(""), destDirPath);
                    if (success)
                    {
                        Device.BeginInvokeOnMainThread(() => lblCopyFilesToPublicDir.Text = "Done!");
                    } 
                    else
                    {
                        Device.BeginInvokeOnMainThread(() => lblCopyFilesToPublicDir.Text = "File Access Denied.");
                    }

                    //done
                    Task.Delay(1000).Wait();
                    // After a one-second pause, the idle text and color are restored, which lets
                    // the next copy start.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lblCopyFilesToPublicDir.Text = "Copy Files To Public Dir";
                        lblCopyFilesToPublicDir.TextColor = Color.FromRgb(14, 122, 254);
                    });
                });
            });
            command.Execute(null);
        }

        private void CreateLargeSurvey_Tapped(object sender, EventArgs e)
        {
            // The POsPage is created only to run CreateLargeSurvey and is never shown.
            POsPage poListPage = new POsPage();
            poListPage.CreateLargeSurvey();
        }

        private void FixGeocoordinates_Tapped(object sender, EventArgs e)
        {
            CorrectMapPointsPage page = new CorrectMapPointsPage();
            Navigation.PushAsync(page);
        }

        private void ConfigureDevMenu()
        {
            //dev only, tap the app logo x times to show an item meant for viewing db and syncing freely
            imgLogo.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    tapCnt++;
                    // Both tests together reveal the hidden item on the tenth tap and ignore every
                    // later tap.
                    if (tapCnt >= 10 && !showedEmailDBMenuItem)
                    {
                        showedEmailDBMenuItem = true;
                        dbMenuItem.IsVisible = true;
                    }
                })
            });
        }
    }
}
