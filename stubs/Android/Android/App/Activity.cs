// Stand-in for android.app.Activity (Mono.Android's Android.App.Activity): a screen with its lifecycle
// callbacks, which Stubs.AndroidSystem calls on the UI thread as Android does (create, start, resume,
// pause, stop, restart, destroy), the back key, finishing and the answer to a permission request.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Stubs;

namespace Android.App
{
    public class Activity : Context
    {
        /// <summary>The intent this activity was started with.</summary>
        public Intent Intent { get; internal set; }

        public bool IsFinishing { get; internal set; }

        internal bool IsResumed { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        /// <summary>The back key: finishes the activity unless overridden.</summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void Finish()
        {
            AndroidSystem.Finish(this);
        }

        /// <summary>Starts an activity whose result comes back to this one; here no result comes back.</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            AndroidSystem.StartActivity(this, intent, requestCode);
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStart() => OnStart();

        internal void PerformRestart() => OnRestart();

        internal void PerformResume()
        {
            IsResumed = true;
            OnResume();
        }

        internal void PerformPause()
        {
            IsResumed = false;
            OnPause();
        }

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();
    }
}
