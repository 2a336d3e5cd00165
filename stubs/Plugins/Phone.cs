// Stand-in for the phone's hardware state. The device console (stubs/Device) sets it; the plugin and
// Android stand-ins read it: gps, compass, camera/gallery picture, connectivity, battery, storage, and
// the lines the phone prints ([launch], [intent], [toast], [badge]).
using System;

namespace Stubs
{
    public static class Phone
    {
        /// <summary>The folder that holds the phone's storage (app files, external storage, photos).</summary>
        public static string DataDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralsavel-phone");

        public static double? Latitude;
        public static double? Longitude;
        public static double Heading;
        /// <summary>Radius of the GPS fix in metres.</summary>
        public static double Accuracy = 10;
        public static string CameraFile;
        public static string GalleryFile;
        public static bool CameraPermission = true;
        public static bool Online = true;
        public static int BatteryLevel = 100;
        public static bool Charging;

        public static event Action PositionChanged;
        public static event Action HeadingChanged;

        /// <summary>Where the phone prints what it shows outside the app.</summary>
        public static Action<string> Print = Console.WriteLine;

        /// <summary>Another app opens the uri: the phone prints "[launch] uri".</summary>
        public static void Launch(string uri)
        {
            Print("[launch] " + uri);
        }

        public static void SetPosition(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            PositionChanged?.Invoke();
        }

        public static void SetHeading(double degrees)
        {
            Heading = degrees;
            HeadingChanged?.Invoke();
        }

        public static void SetOnline(bool online)
        {
            Online = online;
        }
    }
}
