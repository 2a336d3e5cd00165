// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that shows a Forms
// Application. LoadApplication makes it Application.Current and puts it on the screen (FormsPlatform);
// the activity's lifecycle reaches the Application as on the phone (first OnStart: SendStart, OnPause:
// SendSleep, OnResume after a pause: SendResume) and the back key goes to Forms before the activity.
using AndroidX.AppCompat.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AppCompatActivity
    {
        Application application;
        FormsPlatform platform;
        bool started;
        bool paused;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
            platform = new FormsPlatform(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started && application != null)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            application?.SendSleep();
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (paused)
            {
                paused = false;
                application?.SendResume();
            }
        }

        /// <summary>Forms first (modal pages, then the navigation of MainPage); the activity when not handled.</summary>
        public override void OnBackPressed()
        {
            if (platform != null && platform.SendBackButtonPressed())
            {
                return;
            }
            base.OnBackPressed();
        }
    }
}
