// Stand-in for the Plugin.Geolocator NuGet package (Xam.Plugin.Geolocator): CrossGeolocator.Current with
// GetPositionAsync, StartListeningAsync/StopListeningAsync and PositionChanged, and the Position type. It
// reports the phone's GPS fix (Stubs.Phone.Latitude/Longitude, set by the device's `gps` command, with
// Stubs.Phone.Accuracy).
using System;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;
using Stubs;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        static readonly Lazy<GeolocatorImplementation> current = new Lazy<GeolocatorImplementation>(() => new GeolocatorImplementation());

        public static GeolocatorImplementation Current
        {
            get { return current.Value; }
        }
    }

    public class GeolocatorImplementation
    {
        readonly object gate = new object();
        Position lastReported;
        double minimumDistance;

        internal GeolocatorImplementation()
        {
            Phone.PositionChanged += Report;
        }

        public bool IsListening { get; private set; }

        public event EventHandler<PositionEventArgs> PositionChanged;

        /// <summary>The current fix. With no fix yet it waits for one.</summary>
        public async Task<Position> GetPositionAsync()
        {
            var arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action onFix = () => arrived.TrySetResult(true);
            Phone.PositionChanged += onFix;
            try
            {
                while (true)
                {
                    Position fix = CurrentFix();
                    if (fix != null)
                    {
                        return fix;
                    }
                    await arrived.Task;
                    arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
            finally
            {
                Phone.PositionChanged -= onFix;
            }
        }

        /// <summary>
        /// Starts raising PositionChanged for every fix that lies at least minimumDistance metres from
        /// the last one raised; a fix the phone already has is raised at once. The phone reports a fix
        /// when it gets one, so minimumTime is only a hint, as it is to the phone's GPS.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance)
        {
            lock (gate)
            {
                this.minimumDistance = minimumDistance;
                lastReported = null;
                IsListening = true;
            }
            Report();
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            lock (gate)
            {
                bool wasListening = IsListening;
                IsListening = false;
                return Task.FromResult(wasListening);
            }
        }

        /// <summary>
        /// Raises the phone's fix to the listeners if it is far enough from the last one raised. With no
        /// fix nothing is raised while the GPS is still searching.
        /// </summary>
        void Report()
        {
            Position fix;
            lock (gate)
            {
                if (!IsListening)
                {
                    return;
                }
                fix = CurrentFix();
                if (fix == null || (lastReported != null && DistanceInMetres(lastReported, fix) < minimumDistance))
                {
                    return;
                }
                lastReported = fix;
            }
            PositionChanged?.Invoke(this, new PositionEventArgs(fix));
        }

        Position CurrentFix()
        {
            double? latitude = Phone.Latitude;
            double? longitude = Phone.Longitude;
            if (!latitude.HasValue || !longitude.HasValue)
            {
                return null;
            }
            return new Position
            {
                Latitude = latitude.Value,
                Longitude = longitude.Value,
                Accuracy = Phone.Accuracy
            };
        }

        static double DistanceInMetres(Position a, Position b)
        {
            const double earthRadius = 6371000;
            double dLat = (b.Latitude - a.Latitude) * Math.PI / 180;
            double dLon = (b.Longitude - a.Longitude) * Math.PI / 180;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(a.Latitude * Math.PI / 180) * Math.Cos(b.Latitude * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * earthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>Radius of the fix in metres.</summary>
        public double Accuracy { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }
}
