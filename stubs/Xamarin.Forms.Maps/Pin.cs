// Stand-in for Xamarin.Forms.Maps' Pin: a marker at a position on a Map; tapping its marker
// raises MarkerClicked.
using System;

namespace Xamarin.Forms.Maps
{
    public class Pin : Element
    {
        public Position Position { get; set; }

        public event EventHandler MarkerClicked;

        /// <summary>
        /// What the map does when the user taps this pin's marker (the device's tap on a pin).
        /// </summary>
        public void SendMarkerClick()
        {
            MarkerClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
