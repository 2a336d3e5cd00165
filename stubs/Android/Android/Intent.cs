// Stand-in for android.content.Intent (Mono.Android's Android.Content.Intent): an action, a data uri,
// a type, a target class and extras. Intents for another app are printed by Stubs.AndroidSystem.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Content
{
    public class Intent : IDisposable
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>An explicit intent for a class of this app (an activity or a service).</summary>
        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; set; }

        public Type Component { get; }

        public IReadOnlyDictionary<string, object> Extras => extras;

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        /// <summary>The phone keeps no tasks or uri permissions, so the flags change nothing.</summary>
        public Intent SetFlags(ActivityFlags flags)
        {
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, int value) => Put(name, value);

        public Intent PutExtra(string name, Android.Net.Uri value) => Put(name, value);

        public Intent PutExtra(string name, Intent value) => Put(name, value);

        Intent Put(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return extras.TryGetValue(name, out var value) ? value as string : null;
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras.TryGetValue(name, out var value) && value is int i ? i : defaultValue;
        }

        /// <summary>The chooser the user picks a target app from, wrapping the intent to send.</summary>
        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.PutExtra(ExtraIntent, target);
            chooser.PutExtra(ExtraTitle, title);
            return chooser;
        }

        /// <summary>
        /// One line: the action's last word, the type, the data and each extra, e.g.
        /// "SEND image/jpeg STREAM=content://…".
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string> { Short(Action) };
            if (Type != null)
            {
                parts.Add(Type);
            }
            if (Data != null)
            {
                parts.Add(Data.ToString());
            }
            foreach (var extra in extras)
            {
                parts.Add(Short(extra.Key) + "=" + extra.Value);
            }
            return string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        static string Short(string name)
        {
            if (name == null)
            {
                return null;
            }
            var dot = name.LastIndexOf('.');
            return dot < 0 ? name : name.Substring(dot + 1);
        }

        public void Dispose()
        {
        }
    }
}
