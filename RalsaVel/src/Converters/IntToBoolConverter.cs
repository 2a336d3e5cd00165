/*
 * Turns a bound integer into a flag for Xamarin.Forms bindings: null or negative gives false, zero
 * or above gives true, and converting back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace RalsaVel.Converters
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null is tested before the unboxing cast, which needs a boxed int. For example, 0
            // yields true and -1 yields false.
            if (value == null || (int)value < 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
