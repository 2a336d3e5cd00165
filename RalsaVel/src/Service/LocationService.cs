/*
 * Keeps the phone's latest position in static fields that the geolocator's PositionChanged event
 * fills. The handler is attached in the constructor, so an instance must exist, usually through
 * GetInstance, for tracking to update anything. Each update is also broadcast on the main thread
 * as "LastKnownLocationUpdated". DistanceAway is a standalone haversine calculation.
 */
using RalsaVel.Util;
using System;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;

namespace RalsaVel.Service {
    public class LocationService {

        private const double EARTH_RADIUS_MILES = 3958.8;

        private static LocationService instance;
        /// <summary>
        /// Both stay null until the first position, then update together.
        /// </summary>
        public static Position LastKnownPosition;
        public static long? LastKnownPositionUpdatedOn;

        public static LocationService GetInstance() {
            if (instance == null) {
                instance = new LocationService();
            }
            return instance;
        }

        public LocationService() {
            CrossGeolocator.Current.PositionChanged += Geolocator_PositionChanged;
        }

        private void Geolocator_PositionChanged(object sender, PositionEventArgs e) {
            LastKnownPosition = e.Position;
            LastKnownPositionUpdatedOn = DateTimeUtil.GetMillisSinceEpoch();
            // The message is sent on the main thread so its subscribers can update the UI.
            Device.BeginInvokeOnMainThread(() => MessagingCenter.Send(e.Position, "LastKnownLocationUpdated"));
        }

        public async void StartTrackingLocation() {
            try {
                if (!CrossGeolocator.Current.IsListening) {
                    // Updates come at most every 5 seconds and after a move of 10 meters; any
                    // error is swallowed, so tracking can stay off without notice.
                    await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(5), 10);
                }
            } catch (Exception) {
            }
        }

        public async void StopTrackingLocation() {
            try {
                if (CrossGeolocator.Current.IsListening) {
                    await CrossGeolocator.Current.StopListeningAsync();
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Great-circle distance in miles between two points given in degrees.
        /// </summary>
        public static double DistanceAway(double lat1, double lon1, double lat2, double lon2) {
            double dLat = (lat2 - lat1) * Math.PI / 180;
            double dLon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // This is the haversine formula; two points one degree of latitude apart on the same
            // meridian come out at about 69.1 miles (3958.8 × π / 180).
            return EARTH_RADIUS_MILES * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
