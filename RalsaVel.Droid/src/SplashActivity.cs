/*
 * Launcher activity, drawn with the splash theme, that starts MainActivity each time it resumes;
 * NoHistory keeps it off the back stack once the user leaves it.
 */
using AndroidX.AppCompat.App;
using Android.App;
using Android.Content.PM;

namespace RalsaVel.Droid
{
    [Activity(Label = "Vantage Point"
        , Icon = "@mipmap/icon"
        , RoundIcon = "@mipmap/icon_round"
        , Theme = "@style/splashscreen"
        , MainLauncher = true
        , NoHistory = true
        , ScreenOrientation = ScreenOrientation.Portrait)]
    public class SplashActivity : AppCompatActivity
    {
        protected override void OnResume()
        {
            base.OnResume();

            StartActivity(typeof(MainActivity));
        }
    }
}
