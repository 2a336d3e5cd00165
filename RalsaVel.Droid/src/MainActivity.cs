using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace RalsaVel.Droid
{
    /// <summary>
    /// The activity that hosts the Forms app; SplashActivity starts it. Instance is the running
    /// activity, which AppSingleton uses for permissions, sharing and the badge.
    /// </summary>
    [Activity(Label = "Vantage Point"
        , Icon = "@mipmap/icon"
        , Theme = "@style/MainTheme"
        , ScreenOrientation = ScreenOrientation.Portrait
        , ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Request code of the permission requests made by EnablePermission.
        /// </summary>
        private const int RequestPermissionCode = 1001;

        public static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Set before the App is built, because its constructor already asks for permissions
            // through AppSingleton.
            Instance = this;

            Forms.Init(this, bundle);
            DependencyService.Register<IPhotoBrowser, PhotoBrowserImplementation>();

            LoadApplication(new App(new AppSingleton()));
        }

        public bool CheckPermission(string permission)
        {
            return ContextCompat.CheckSelfPermission(this, permission) == Permission.Granted;
        }

        /// <summary>
        /// Asks the user for the permission. The message is shown first when the user has already
        /// refused once. The answer is sent as a PermissionRequestResult named "PermissionRequested".
        /// </summary>
        public void EnablePermission(string permission, string message)
        {
            if (ActivityCompat.ShouldShowRequestPermissionRationale(this, permission))
            {
                Toast.MakeText(this, message, ToastLength.Long).Show();
            }
            ActivityCompat.RequestPermissions(this, new[] { permission }, RequestPermissionCode);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode == RequestPermissionCode)
            {
                MessagingCenter.Send(new PermissionRequestResult(), "PermissionRequested");
            }
        }
    }
}
