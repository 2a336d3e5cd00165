// Stand-in for the Android system around the app: the manifest it installed, the app's storage folders
// under the phone's storage, the activity back stack with its lifecycle calls, started services,
// run-time permissions, the sticky battery broadcast, FileProvider uris and intents sent to other apps.
// The device (stubs/Device) drives it: Launch (the launcher icon), Back, Sleep and Resume. Every
// lifecycle call runs on the UI thread (Stubs.UiThread), posted as Android posts them.
//
// The manifest is read from AndroidManifest.xml in the program's folder (002 copies its
// Properties/AndroidManifest.xml and Resources/xml there) unless LoadManifest names another file first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Stubs
{
    public static class AndroidSystem
    {
        static readonly object gate = new object();
        static AndroidManifest manifest;
        static readonly List<Activity> activities = new List<Activity>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static readonly HashSet<string> granted = new HashSet<string>();
        static readonly HashSet<string> refused = new HashSet<string>();
        static int lastStartId;
        static bool foreground;

        /// <summary>Permissions the user must grant at run time; the others come with the install.</summary>
        static readonly string[] dangerous =
        {
            Android.Manifest.Permission.AccessCoarseLocation,
            Android.Manifest.Permission.AccessFineLocation,
            Android.Manifest.Permission.Camera,
            Android.Manifest.Permission.ReadExternalStorage,
            Android.Manifest.Permission.WriteExternalStorage,
            "android.permission.RECORD_AUDIO",
            "android.permission.READ_PHONE_STATE",
            "android.permission.READ_CONTACTS"
        };

        public static AndroidManifest Manifest
        {
            get
            {
                lock (gate)
                {
                    return manifest ??= AndroidManifest.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
                }
            }
        }

        /// <summary>Installs the app from this manifest instead of the one in the program's folder.</summary>
        public static void LoadManifest(string path)
        {
            lock (gate)
            {
                manifest = AndroidManifest.Load(path);
            }
        }

        // ---- storage ----

        public static string FilesDirectory => Path.Combine(Phone.DataDirectory, "data", Manifest.PackageName, "files");

        public static string CacheDirectory => Path.Combine(Phone.DataDirectory, "data", Manifest.PackageName, "cache");

        public static string ExternalStorageDirectory => Path.Combine(Phone.DataDirectory, "storage", "emulated", "0");

        public static string ExternalFilesDirectory => Path.Combine(ExternalStorageDirectory, "Android", "data", Manifest.PackageName, "files");

        public static string ExternalCacheDirectory => Path.Combine(ExternalStorageDirectory, "Android", "data", Manifest.PackageName, "cache");

        internal static string EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        // ---- activities ----

        /// <summary>The activity on top of the back stack; null before the launch or once all finished.</summary>
        public static Activity CurrentActivity
        {
            get
            {
                lock (gate)
                {
                    return activities.LastOrDefault();
                }
            }
        }

        /// <summary>True while the app is on the screen (launched and not sent to sleep).</summary>
        public static bool IsInForeground
        {
            get
            {
                lock (gate)
                {
                    return foreground && activities.Count > 0;
                }
            }
        }

        /// <summary>
        /// The launcher icon is tapped: a new task starts with the activity (OnCreate, OnStart,
        /// OnResume), or the app's running task comes back to the front.
        /// </summary>
        public static void Launch(Type activityType)
        {
            UiThread.Post(() =>
            {
                if (CurrentActivity != null)
                {
                    BringToFront();
                    return;
                }
                foreground = true;
                StartNewActivity(activityType, new Intent(Android.App.Application.Context, activityType));
            });
        }

        /// <summary>The hardware back key: the current activity's OnBackPressed.</summary>
        public static void Back()
        {
            UiThread.Post(() => CurrentActivity?.OnBackPressed());
        }

        /// <summary>The phone sends the app to the background: OnPause, OnStop.</summary>
        public static void Sleep()
        {
            UiThread.Post(() =>
            {
                if (!foreground)
                {
                    return;
                }
                foreground = false;
                var current = CurrentActivity;
                if (current == null)
                {
                    return;
                }
                if (current.IsResumed)
                {
                    current.PerformPause();
                }
                current.PerformStop();
            });
        }

        /// <summary>The app comes back to the front: OnRestart, OnStart, OnResume.</summary>
        public static void Resume()
        {
            UiThread.Post(BringToFront);
        }

        static void BringToFront()
        {
            if (foreground)
            {
                return;
            }
            foreground = true;
            var current = CurrentActivity;
            if (current != null)
            {
                current.PerformRestart();
                current.PerformStart();
                current.PerformResume();
            }
        }

        internal static void StartActivity(Context from, Intent intent, int? requestCode)
        {
            if (intent.Component != null && typeof(Activity).IsAssignableFrom(intent.Component))
            {
                UiThread.Post(() => StartNewActivity(intent.Component, intent));
                return;
            }
            SendToOtherApp(intent);
        }

        static void StartNewActivity(Type type, Intent intent)
        {
            var previous = CurrentActivity;
            if (previous != null && previous.IsResumed)
            {
                previous.PerformPause();
            }
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            lock (gate)
            {
                activities.Add(activity);
            }
            activity.PerformCreate(null);
            activity.PerformStart();
            if (foreground)
            {
                activity.PerformResume();
            }
            if (previous != null)
            {
                previous.PerformStop();
                if (HasNoHistory(previous.GetType()))
                {
                    previous.IsFinishing = true;
                    Remove(previous);
                    previous.PerformDestroy();
                }
            }
        }

        static bool HasNoHistory(Type type)
        {
            return type.GetCustomAttribute<ActivityAttribute>()?.NoHistory ?? false;
        }

        static void Remove(Activity activity)
        {
            lock (gate)
            {
                activities.Remove(activity);
            }
        }

        /// <summary>The activity leaves the back stack; the one below it comes back.</summary>
        internal static void Finish(Activity activity)
        {
            activity.IsFinishing = true;
            UiThread.Post(() =>
            {
                bool wasTop;
                lock (gate)
                {
                    if (!activities.Contains(activity))
                    {
                        return;
                    }
                    wasTop = activities.Last() == activity;
                }
                var wasResumed = activity.IsResumed;
                if (wasResumed)
                {
                    activity.PerformPause();
                }
                Remove(activity);
                var below = CurrentActivity;
                if (wasTop && below != null && foreground)
                {
                    below.PerformRestart();
                    below.PerformStart();
                    below.PerformResume();
                }
                if (wasResumed || foreground)
                {
                    activity.PerformStop();
                }
                activity.PerformDestroy();
            });
        }

        /// <summary>
        /// An intent for another app: the phone prints it. A chooser prints the intent inside it; a
        /// plain VIEW of a uri prints "[launch] uri", anything else "[intent] ACTION type data extras".
        /// </summary>
        static void SendToOtherApp(Intent intent)
        {
            if (intent.Action == Intent.ActionChooser && intent.Extras.TryGetValue(Intent.ExtraIntent, out var inner) && inner is Intent target)
            {
                intent = target;
            }
            if (intent.Action == Intent.ActionView && intent.Type == null && intent.Data != null && intent.Extras.Count == 0)
            {
                Phone.Print("[launch] " + intent.Data);
                return;
            }
            Phone.Print("[intent] " + intent);
        }

        // ---- services ----

        internal static void StartService(Intent intent)
        {
            var type = intent.Component;
            if (type == null || !typeof(Service).IsAssignableFrom(type))
            {
                throw new ArgumentException("Not a service of this app: " + intent);
            }
            UiThread.Post(() =>
            {
                Service service;
                var created = false;
                lock (gate)
                {
                    if (!services.TryGetValue(type, out service))
                    {
                        service = (Service)Activator.CreateInstance(type);
                        services[type] = service;
                        created = true;
                    }
                }
                if (created)
                {
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++lastStartId);
            });
        }

        internal static void StopService(Service service)
        {
            UiThread.Post(() =>
            {
                lock (gate)
                {
                    if (!services.TryGetValue(service.GetType(), out var running) || running != service)
                    {
                        return;
                    }
                    services.Remove(service.GetType());
                }
                service.OnDestroy();
            });
        }

        /// <summary>True from the service's creation until it stops.</summary>
        public static bool IsServiceRunning(Type serviceType)
        {
            lock (gate)
            {
                return services.ContainsKey(serviceType);
            }
        }

        // ---- permissions ----

        /// <summary>
        /// Granted when the manifest declares it and, for a run-time permission, the user has granted
        /// it since the install.
        /// </summary>
        public static Permission CheckPermission(string permission)
        {
            if (!Manifest.Declares(permission))
            {
                return Permission.Denied;
            }
            lock (gate)
            {
                return !dangerous.Contains(permission) || granted.Contains(permission) ? Permission.Granted : Permission.Denied;
            }
        }

        /// <summary>
        /// The permission dialog: the user grants what the manifest declares (Android refuses the
        /// rest without asking); the answers come to OnRequestPermissionsResult on the UI thread.
        /// </summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            UiThread.Post(() =>
            {
                var results = new Permission[permissions.Length];
                for (var i = 0; i < permissions.Length; i++)
                {
                    var declared = Manifest.Declares(permissions[i]);
                    lock (gate)
                    {
                        if (declared)
                        {
                            granted.Add(permissions[i]);
                            refused.Remove(permissions[i]);
                        }
                        else
                        {
                            refused.Add(permissions[i]);
                        }
                    }
                    results[i] = declared ? Permission.Granted : Permission.Denied;
                }
                activity.OnRequestPermissionsResult(requestCode, permissions, results);
            });
        }

        internal static bool WasRefused(string permission)
        {
            lock (gate)
            {
                return refused.Contains(permission);
            }
        }

        // ---- broadcasts ----

        /// <summary>The last sticky broadcast for the filter: the battery as the phone has it, else null.</summary>
        internal static Intent StickyBroadcast(IntentFilter filter)
        {
            if (filter.Action != Intent.ActionBatteryChanged)
            {
                return null;
            }
            var level = Phone.BatteryLevel;
            var status = Phone.Charging
                ? (level >= 100 ? BatteryStatus.Full : BatteryStatus.Charging)
                : BatteryStatus.Discharging;
            var battery = new Intent(Intent.ActionBatteryChanged);
            battery.PutExtra(BatteryManager.ExtraLevel, level);
            battery.PutExtra(BatteryManager.ExtraScale, 100);
            battery.PutExtra(BatteryManager.ExtraStatus, (int)status);
            battery.PutExtra(BatteryManager.ExtraPlugged, Phone.Charging ? (int)BatteryPlugged.Ac : 0);
            return battery;
        }

        // ---- file provider ----

        /// <summary>
        /// content://AUTHORITY/NAME/PATH for a file under one of the folders of the provider's paths
        /// file (the deepest one that holds it); null when none holds it.
        /// </summary>
        internal static string ContentUriForFile(AndroidManifest.Provider provider, string authority, string absolutePath)
        {
            var pathsFile = Manifest.ResolveXmlResource(provider.PathsResource);
            if (pathsFile == null)
            {
                throw new FileNotFoundException("No paths resource " + provider.PathsResource + " for provider " + provider.Name);
            }
            var file = Path.GetFullPath(absolutePath);
            string bestName = null;
            string bestRoot = null;
            foreach (var entry in XDocument.Load(pathsFile).Root.Elements())
            {
                var baseDir = entry.Name.LocalName switch
                {
                    "files-path" => FilesDirectory,
                    "cache-path" => CacheDirectory,
                    "external-path" => ExternalStorageDirectory,
                    "external-files-path" => ExternalFilesDirectory,
                    "external-cache-path" => ExternalCacheDirectory,
                    "root-path" => "/",
                    _ => null
                };
                if (baseDir == null)
                {
                    continue;
                }
                var root = Path.GetFullPath(Path.Combine(baseDir, (string)entry.Attribute("path") ?? ""));
                var prefix = root.EndsWith("/") ? root : root + "/";
                if (file.StartsWith(prefix) && (bestRoot == null || root.Length > bestRoot.Length))
                {
                    bestRoot = root;
                    bestName = (string)entry.Attribute("name");
                }
            }
            if (bestRoot == null)
            {
                return null;
            }
            var relative = Path.GetRelativePath(bestRoot, file).Split('/').Select(Uri.EscapeDataString);
            return "content://" + authority + "/" + Uri.EscapeDataString(bestName) + "/" + string.Join("/", relative);
        }
    }
}
