// Stand-in for the Plugin.DeviceInfo NuGet package (Xam.Plugin.DeviceInfo): CrossDeviceInfo.Current with
// the device's model, maker, name and system version (read from this machine), the app's version and build
// (from the entry assembly), and the platform and idiom Xamarin.Forms runs as.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation
    {
        public string Model
        {
            // Unlike the real Android plugin, which reports the phone's build model, this stub
            // reads this machine's DMI product name, else the OS architecture.
            get { return ReadFirstLine("/sys/class/dmi/id/product_name") ?? RuntimeInformation.OSArchitecture.ToString(); }
        }

        public string Manufacturer
        {
            get { return ReadFirstLine("/sys/class/dmi/id/sys_vendor") ?? RuntimeInformation.OSDescription; }
        }

        public string DeviceName
        {
            get { return Environment.MachineName; }
        }

        public string Version
        {
            get { return VersionNumber.ToString(); }
        }

        public Version VersionNumber
        {
            // This stub gives the host machine's OS version, where the real Android plugin parses
            // the Android release.
            get { return Environment.OSVersion.Version; }
        }

        /// <summary>The app's version name: the entry assembly's informational version, else its version.</summary>
        public string AppVersion
        {
            get
            {
                Assembly app = Assembly.GetEntryAssembly();
                string informational = app?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrEmpty(informational))
                {
                    return informational.Split('+')[0];
                }
                return AppAssemblyVersion.ToString(3);
            }
        }

        /// <summary>The app's build number: the last part of the entry assembly's version.</summary>
        public string AppBuild
        {
            // The real Android plugin gives the package's version code; this stub takes the entry
            // assembly's revision, with -1 read as 0.
            get { return Math.Max(0, AppAssemblyVersion.Revision).ToString(); }
        }

        public Platform Platform
        {
            get
            {
                string runtimePlatform;
                try
                {
                    // This stub follows Xamarin.Forms' runtime platform and gives Unknown when
                    // Forms throws, unlike the real Android plugin, which reports Android.
                    runtimePlatform = Xamarin.Forms.Device.RuntimePlatform;
                }
                catch (InvalidOperationException)
                {
                    return Platform.Unknown;
                }
                switch (runtimePlatform)
                {
                    case Xamarin.Forms.Device.Android:
                        return Platform.Android;
                    case Xamarin.Forms.Device.iOS:
                        return Platform.iOS;
                    default:
                        return Platform.Unknown;
                }
            }
        }

        public Idiom Idiom
        {
            get
            {
                switch (Xamarin.Forms.Device.Idiom)
                {
                    case Xamarin.Forms.TargetIdiom.Phone:
                        return Idiom.Phone;
                    case Xamarin.Forms.TargetIdiom.Tablet:
                        return Idiom.Tablet;
                    case Xamarin.Forms.TargetIdiom.Desktop:
                        return Idiom.Desktop;
                    case Xamarin.Forms.TargetIdiom.TV:
                        return Idiom.TV;
                    case Xamarin.Forms.TargetIdiom.Watch:
                        return Idiom.Watch;
                    default:
                        return Idiom.Unknown;
                }
            }
        }

        static Version AppAssemblyVersion
        {
            get { return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0); }
        }

        static string ReadFirstLine(string path)
        {
            try
            {
                string line = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
                return string.IsNullOrEmpty(line) ? null : line;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform
    {
        Unknown,
        Android,
        iOS
    }

    public enum Idiom
    {
        Unknown,
        Phone,
        Tablet,
        Desktop,
        TV,
        Watch
    }
}
