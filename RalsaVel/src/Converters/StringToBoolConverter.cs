/*
 * Binding converter that gives true when a value's ToString text is non-empty and false for null
 * or empty text. It converts one way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace RalsaVel.Converters
{
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any object type is accepted because only its ToString result is tested. Whitespace
            // such as " " still counts as non-empty and gives true.
            if (value == null || String.IsNullOrEmpty(value.ToString()))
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
