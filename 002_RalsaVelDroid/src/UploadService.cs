using Android.App;
using Android.Content;
using Android.OS;

namespace RalsaVel.Droid
{
    /// <summary>
    /// The Android service that sends the pending uploads; AppSingleton.StartAndroidUploadService
    /// starts it unless it is running. The uploads themselves are not written yet: a start does
    /// nothing and the service stops again.
    /// </summary>
    [Service]
    public class UploadService : Android.App.Service
    {
        private static bool running;

        public static bool IsRunning(Context context)
        {
            return running;
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnCreate()
        {
            base.OnCreate();
            running = true;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            StopSelf();
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy()
        {
            running = false;
            base.OnDestroy();
        }
    }
}
