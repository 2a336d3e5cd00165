// Stand-in for android.content.Context (Mono.Android's Android.Content.Context): the app's package,
// its storage folders under the phone's storage (Stubs.Phone.DataDirectory), starting activities and
// services and the sticky battery broadcast. Stubs.AndroidSystem does the work.
using System;
using Stubs;

namespace Android.Content
{
    public abstract class Context
    {
        public string PackageName => AndroidSystem.Manifest.PackageName;

        /// <summary>The app's private files folder; made on first use.</summary>
        public Java.IO.File FilesDir => new Java.IO.File(AndroidSystem.EnsureDirectory(AndroidSystem.FilesDirectory));

        /// <summary>The app's folder on external storage (or its subfolder for a type); made on call.</summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var dir = AndroidSystem.ExternalFilesDirectory;
            if (!string.IsNullOrEmpty(type))
            {
                dir = System.IO.Path.Combine(dir, type);
            }
            return new Java.IO.File(AndroidSystem.EnsureDirectory(dir));
        }

        public void StartActivity(Type activityType)
        {
            StartActivity(new Intent(this, activityType));
        }

        /// <summary>
        /// Starts an activity of this app, or hands the intent to another app (the device prints it).
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            AndroidSystem.StartActivity(intent);
        }

        public void StartService(Intent intent)
        {
            AndroidSystem.StartService(intent);
        }

        /// <summary>
        /// Registers for a broadcast and returns its last sticky intent: here only the battery state,
        /// read from the phone. A receiver given here gets no later broadcasts.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            return AndroidSystem.StickyBroadcast(filter);
        }
    }

    /// <summary>Receives broadcasts; only used as a type here.</summary>
    public abstract class BroadcastReceiver
    {
    }

    public class IntentFilter : IDisposable
    {
        public IntentFilter(string action)
        {
            Action = action;
        }

        public string Action { get; }

        public void Dispose()
        {
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewTask = 0x10000000
    }
}
