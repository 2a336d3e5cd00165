// Stand-in for Xamarin.Forms.Maps' MapSpan: the region a map shows, a centre and its height and
// width in degrees.
using System;

namespace Xamarin.Forms.Maps
{
    public class MapSpan
    {
        /// <summary>Mean radius of the earth, in metres.</summary>
        const double EarthRadius = 6371000;

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Abs(latitudeDegrees), 180);
            LongitudeDegrees = Math.Min(Math.Abs(longitudeDegrees), 360);
        }

        public Position Center { get; }

        public double LatitudeDegrees { get; }

        public double LongitudeDegrees { get; }

        /// <summary>
        /// The square region that reaches <paramref name="radius"/> from the centre in each
        /// direction. A degree of longitude shrinks with the cosine of the latitude, so the span
        /// in longitude is widened by that much.
        /// </summary>
        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double latitudeDegrees = 2 * radius.Meters / EarthRadius * 180 / Math.PI;
            double cos = Math.Cos(center.Latitude * Math.PI / 180);
            double longitudeDegrees = cos > 1e-9 ? latitudeDegrees / cos : 360;
            return new MapSpan(center, latitudeDegrees, longitudeDegrees);
        }
    }
}
