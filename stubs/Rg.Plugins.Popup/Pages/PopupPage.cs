// Stand-in for Rg.Plugins.Popup's PopupPage: a page shown over the current one. Here it is a
// ContentPage pushed on Xamarin.Forms' own modal stack, so the device shows it on top.
using Rg.Plugins.Popup.Animations;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>How the popup comes in and goes out; nothing is animated on a text screen.</summary>
        public ScaleAnimation Animation { get; set; }
    }
}
