/*
 * Builds a Guid from an int's decimal digits, zero-padded on the left to 32, so 5 gives 31 zeros
 * and then 5.
 */
using System;

namespace RalsaVel.Util
{
    public class GuidUtil
    {
        public static Guid ConvertIntToGuid(int i)
        {
            return new Guid(i.ToString().PadLeft(32, '0'));
        }
    }
}
