using System;
using System.Globalization;
using Xamarin.Forms;

namespace RalsaVel.Converters
{
    /// <summary>
    /// Negates a bool both ways; a non-bool value throws on the cast.
    /// </summary>
    public class BoolToOppositeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
