/*
 * Tracks the device's magnetic heading through the Xamarin.Essentials compass, keeping the latest
 * reading and its epoch-millisecond time in static fields any code can read. Creating an instance
 * subscribes to readings, and StartCompass must then be called before any arrive.
 */
using RalsaVel.Util;
using System;
using Xamarin.Essentials;

namespace RalsaVel.Service {
    public class CompassService {
        
        private static CompassService instance;
        /// <summary>
        /// Stays null until the first reading arrives, for example when the compass cannot start.
        /// </summary>
        public static double? LastKnownHeading;
        public static long? LastKnownHeadingUpdatedOn;

        public static CompassService GetInstance() {
            if (instance == null) {
                instance = new CompassService();
            }
            return instance;
        }

        public CompassService() {
            Compass.ReadingChanged += Compass_ReadingChanged;
        }

        /// <summary>
        /// Overwrites both static values on every reading, so they always describe the same sample.
        /// </summary>
        private void Compass_ReadingChanged(object sender, CompassChangedEventArgs e) {
            LastKnownHeading = e.Reading.HeadingMagneticNorth;
            LastKnownHeadingUpdatedOn = DateTimeUtil.GetMillisSinceEpoch();
        }

        public void StartCompass() {
            try {
                if (!Compass.IsMonitoring) {
                    // Starts only when not already monitoring, using the Game sensor rate.
                    Compass.Start(SensorSpeed.Game);
                }
            } catch (FeatureNotSupportedException) {
            } catch (Exception) {
            }
        }

        public void StopCompass() {
            try {
                if (Compass.IsMonitoring) {
                    Compass.Stop();
                }
            } catch (Exception) {
            }
        }
    }
}
