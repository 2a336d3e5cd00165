// Stand-in for the two Xamarin.Essentials classes the app uses, Launcher and Compass (with their event,
// reading and speed types and FeatureNotSupportedException). Launcher.OpenAsync hands the URI to the phone,
// which prints it as `[launch] <uri>`; the compass reads the phone's heading (Stubs.Phone.Heading, set by
// the device's `compass` command) while it is started.
using System;
using System.Threading.Tasks;
using Stubs;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task<bool> OpenAsync(Uri uri)
        {
            Phone.Launch(uri.OriginalString);
            return Task.FromResult(true);
        }
    }

    public static class Compass
    {
        static readonly object gate = new object();
        static bool monitoring;

        public static event EventHandler<CompassChangedEventArgs> ReadingChanged;

        public static bool IsMonitoring
        {
            get
            {
                lock (gate)
                {
                    return monitoring;
                }
            }
        }

        /// <summary>Starts the sensor; its first reading is the heading the phone has now.</summary>
        public static void Start(SensorSpeed sensorSpeed)
        {
            lock (gate)
            {
                if (monitoring)
                {
                    throw new InvalidOperationException("The compass has already been started.");
                }
                monitoring = true;
                Phone.HeadingChanged += Phone_HeadingChanged;
            }
            Phone_HeadingChanged();
        }

        public static void Stop()
        {
            lock (gate)
            {
                monitoring = false;
                Phone.HeadingChanged -= Phone_HeadingChanged;
            }
        }

        static void Phone_HeadingChanged()
        {
            if (IsMonitoring)
            {
                ReadingChanged?.Invoke(null, new CompassChangedEventArgs(new CompassData(Phone.Heading)));
            }
        }
    }

    public enum SensorSpeed
    {
        Game
    }

    public readonly struct CompassData
    {
        public CompassData(double headingMagneticNorth)
        {
            HeadingMagneticNorth = headingMagneticNorth;
        }

        /// <summary>Degrees clockwise from magnetic north.</summary>
        public double HeadingMagneticNorth { get; }
    }

    public class CompassChangedEventArgs : EventArgs
    {
        public CompassChangedEventArgs(CompassData reading)
        {
            Reading = reading;
        }

        public CompassData Reading { get; }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }
}
