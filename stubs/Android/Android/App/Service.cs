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

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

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
        NotSticky = 2,
        Sticky = 1,
        RedeliverIntent = 3
    }

    [System.Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }
}
