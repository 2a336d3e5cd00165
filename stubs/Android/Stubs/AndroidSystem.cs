// Stand-in for the Android system around the app: the manifest it installed, the app's storage folders
// under the phone's storage, the activity back stack with its lifecycle calls, started services,
// run-time permissions, the sticky battery broadcast, FileProvider uris and intents sent to other apps.
// The device (stubs/Device) drives it: Launch (the launcher icon), Back, Sleep and Resume. Every
// lifecycle call runs on the UI thread (Stubs.UiThread), posted as Android posts them.
//
// The manifest is read from AndroidManifest.xml in the program's folder (002 copies its
// Properties/AndroidManifest.xml and Resources/xml there).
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
            Android.Manifest.Permission.WriteExternalStorage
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

        // ---- storage ----

        public static string FilesDirectory => Path.Combine(Phone.DataDirectory, "data", Manifest.PackageName, "files");

        public static string ExternalStorageDirectory => Path.Combine(Phone.DataDirectory, "storage", "emulated", "0");

        public static string ExternalFilesDirectory => Path.Combine(ExternalStorageDirectory, "Android", "data", Manifest.PackageName, "files");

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
                StartNewActivity(activityType);
            });
        }

        /// <summary>The hardware back key: the current activity's OnBackPressed.</summary>
        public static void Back()
        {
            UiThread.Post(() => CurrentActivity?.OnBackPressed());
        }

        /// <summary>The phone sends the app to the background: OnPause.</summary>
        public static void Sleep()
        {
            UiThread.Post(() =>
            {
                if (!foreground)
                {
                    return;
                }
                foreground = false;
                CurrentActivity?.PerformPause();
            });
        }

        /// <summary>The app comes back to the front: OnStart, OnResume.</summary>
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
            Restart(CurrentActivity);
        }

        /// <summary>A stopped activity comes back to the screen: OnStart, OnResume.</summary>
        static void Restart(Activity activity)
        {
            if (activity != null)
            {
                activity.PerformStart();
                activity.PerformResume();
            }
        }

        internal static void StartActivity(Intent intent)
        {
            if (intent.Component != null && typeof(Activity).IsAssignableFrom(intent.Component))
            {
                UiThread.Post(() => StartNewActivity(intent.Component));
                return;
            }
            SendToOtherApp(intent);
        }

        static void StartNewActivity(Type type)
        {
            var previous = CurrentActivity;
            previous?.PerformPause();
            var activity = (Activity)Activator.CreateInstance(type);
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
            if (previous != null && HasNoHistory(previous.GetType()))
            {
                Remove(previous);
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
                activity.PerformPause();
                Remove(activity);
                if (wasTop && foreground)
                {
                    Restart(CurrentActivity);
                }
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
                Phone.Launch(intent.Data.ToString());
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
                    "external-path" => ExternalStorageDirectory,
                    "external-files-path" => ExternalFilesDirectory,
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
