using Xamarin.Forms;

namespace RalsaVel.Converters
{
    /// <summary>
    /// Turns a named font size into the platform's size for a Label.
    /// </summary>
    public class FontSizeConverter
    {
        public static double FromNamedSize(NamedSize size)
        {
            return Device.GetNamedSize(size, typeof(Label));
        }
    }
}
