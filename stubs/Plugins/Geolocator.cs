// Stand-in for the Plugin.Geolocator NuGet package (Xam.Plugin.Geolocator): CrossGeolocator.Current with
// GetPositionAsync, StartListeningAsync/StopListeningAsync, PositionChanged and PositionError, and the
// Position type. It reports the phone's GPS fix (Stubs.Phone.Latitude/Longitude, set by the device's `gps`
// command); the speed is worked out from the distance and time between two fixes.
using System;
using System.Threading;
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
        Position previousFix;
        DateTimeOffset fixTime = DateTimeOffset.Now;
        double speed;
        Position lastReported;
        double minimumDistance;
        bool includeHeading;

        internal GeolocatorImplementation()
        {
            Phone.PositionChanged += Phone_PositionChanged;
        }

        /// <summary>Accuracy in metres the app would like; the phone's GPS gives what it has.</summary>
        public double DesiredAccuracy { get; set; } = 100;

        public bool IsListening { get; private set; }

        public event EventHandler<PositionEventArgs> PositionChanged;
        public event EventHandler<PositionErrorEventArgs> PositionError;

        /// <summary>
        /// The current fix. With no fix yet it waits for one; when the timeout passes first it returns
        /// null. A cancelled token throws TaskCanceledException.
        /// </summary>
        public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            var arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action onFix = () => arrived.TrySetResult(true);
            CancellationToken cancel = token ?? CancellationToken.None;
            Task expiry = Task.Delay(timeout ?? Timeout.InfiniteTimeSpan, cancel);
            Phone.PositionChanged += onFix;
            try
            {
                while (true)
                {
                    Position fix = CurrentFix(includeHeading);
                    if (fix != null)
                    {
                        return fix;
                    }
                    if (await Task.WhenAny(arrived.Task, expiry) == expiry)
                    {
                        await expiry;
                        return null;
                    }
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
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings settings = null)
        {
            lock (gate)
            {
                this.minimumDistance = minimumDistance;
                this.includeHeading = includeHeading;
                lastReported = null;
                IsListening = true;
            }
            Report(false);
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

        void Phone_PositionChanged()
        {
            lock (gate)
            {
                Position fix = CurrentFix(false);
                DateTimeOffset now = DateTimeOffset.Now;
                double seconds = (now - fixTime).TotalSeconds;
                speed = fix != null && previousFix != null && seconds > 0 ? DistanceInMetres(previousFix, fix) / seconds : 0;
                fixTime = now;
                previousFix = fix;
            }
            Report(true);
        }

        /// <summary>
        /// Raises the phone's fix to the listeners if it is far enough from the last one raised. With no
        /// fix nothing is raised while the GPS is still searching, and PositionError when a fix is lost.
        /// </summary>
        void Report(bool fixChanged)
        {
            Position fix;
            lock (gate)
            {
                if (!IsListening)
                {
                    return;
                }
                fix = CurrentFix(includeHeading);
                if (fix != null)
                {
                    if (lastReported != null && DistanceInMetres(lastReported, fix) < minimumDistance)
                    {
                        return;
                    }
                    lastReported = fix;
                }
            }
            if (fix == null)
            {
                if (fixChanged)
                {
                    PositionError?.Invoke(this, new PositionErrorEventArgs(GeolocationError.PositionUnavailable));
                }
            }
            else
            {
                PositionChanged?.Invoke(this, new PositionEventArgs(fix));
            }
        }

        Position CurrentFix(bool withHeading)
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
                Accuracy = Phone.Accuracy,
                Altitude = Phone.Altitude,
                Heading = withHeading ? Phone.Heading : 0,
                Speed = speed,
                Timestamp = fixTime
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
        public double Altitude { get; set; }
        /// <summary>Degrees from north.</summary>
        public double Heading { get; set; }
        /// <summary>Metres per second.</summary>
        public double Speed { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }

    public enum GeolocationError
    {
        PositionUnavailable,
        Unauthorized
    }

    public class PositionErrorEventArgs : EventArgs
    {
        public PositionErrorEventArgs(GeolocationError error)
        {
            Error = error;
        }

        public GeolocationError Error { get; }
    }

    /// <summary>Platform listener settings; the phone stand-in has none to set.</summary>
    public class ListenerSettings
    {
    }
}
