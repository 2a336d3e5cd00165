/*
 * Converts between DateTime values and counts of milliseconds since 1970-01-01, and splits a
 * DateTime into a date-only or a time-only value.
 */
using System;
namespace RalsaVel.Util
{
    public class DateTimeUtil
    {
        public static DateTime convertMillisToUTCDatetime(long ts)
        {
            // Adds the count to midnight on 1970-01-01, so 1500 gives 00:00:01.500 on that day.
            DateTime baseDateTime = new DateTime(1970, 1, 1);
            TimeSpan ts1 = new TimeSpan(ts * TimeSpan.TicksPerMillisecond);
            
            return baseDateTime.Add(ts1);
        }

        public static DateTime convertToTimePart(DateTime dt)
        {
            DateTime baseDateTime = new DateTime(1900, 1, 1, dt.Hour, dt.Minute, dt.Second);
            TimeSpan ts1 = dt.TimeOfDay;

            baseDateTime.Add(ts1);

            return baseDateTime;
        }

        public static DateTime convertToDatePart(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
        }

        public static long GetMillisSinceEpoch()
        {
            // The cast cuts off fractional milliseconds.
            return (long)(DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }


        public static long GetMillisSinceEpochForUTCDateTime(DateTime dt)
        {
            // The subtraction ignores Kind, so dt must already hold UTC; 00:00:02 on 1970-01-01
            // gives 2000.
            return (long)(dt - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

    }
}
