/*
 * Binding converter that gives true only for a non-null integer equal to -1, and false for null or
 * any other number. ConvertBack throws NotImplementedException.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace RalsaVel.Converters
{
    public class NegativeOneToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null is checked first so the unboxing cast never sees null. For example, 5 and 0
            // both give false.
            if (value != null && (int)value == -1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
