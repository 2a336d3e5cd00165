using System;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Connectivity;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalsaVel
{
    /// <summary>
    /// Carries the colour chosen in a colour picker.
    /// </summary>
    public class ColorPickedEventArgs : EventArgs
    {
        public ColorPickerColors Color;
    }
}
