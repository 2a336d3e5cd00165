// Stand-in for android.app.Activity (Mono.Android's Android.App.Activity): a screen with its lifecycle
// callbacks the app overrides, which Stubs.AndroidSystem calls on the UI thread as Android does (create,
// start, resume, pause), the back key, finishing and the answer to a permission request.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Stubs;

namespace Android.App
{
    public class Activity : Context
    {
        internal bool IsResumed { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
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
            AndroidSystem.StartActivity(intent);
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStart() => OnStart();

        internal void PerformResume()
        {
            IsResumed = true;
            OnResume();
        }

        /// <summary>OnPause when the activity is resumed; nothing otherwise.</summary>
        internal void PerformPause()
        {
            if (!IsResumed)
            {
                return;
            }
            IsResumed = false;
            OnPause();
        }
    }
}
