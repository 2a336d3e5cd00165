// Stand-in for android.app.Service (Mono.Android's Android.App.Service): Context.StartService creates the
// service once and calls OnCreate, then OnStartCommand for each start, on the UI thread; StopSelf ends it
// with OnDestroy (Stubs.AndroidSystem does the calling).
using Android.Content;
using Android.OS;
using Stubs;

namespace Android.App
{
    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public abstract StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId);

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        public void StopSelf()
        {
            AndroidSystem.StopService(this);
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2
    }

    /// <summary>How a start command is delivered; the phone only makes first deliveries (no flags).</summary>
    [System.Flags]
    public enum StartCommandFlags
    {
    }
}
