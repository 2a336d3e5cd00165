// Stand-in for the Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes
// NuGet packages: AppCenter.Start, Analytics.TrackEvent and Crashes.TrackError. There is no telemetry
// service here; once a service is started, what would be sent to it is written to stderr.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        static readonly HashSet<Type> started = new HashSet<Type>();

        public static void Start(string appSecret, params Type[] services)
        {
            lock (started)
            {
                started.UnionWith(services);
            }
        }

        internal static void Send(Type service, string line, IDictionary<string, string> properties)
        {
            lock (started)
            {
                if (!started.Contains(service))
                {
                    return;
                }
            }
            if (properties != null && properties.Count > 0)
            {
                line += " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
            }
            Console.Error.WriteLine("[appcenter] " + line);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            AppCenter.Send(typeof(Analytics), "event " + name, properties);
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            AppCenter.Send(typeof(Crashes), "error " + exception.GetType().FullName + ": " + exception.Message, properties);
        }
    }
}
