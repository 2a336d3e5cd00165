/*
 * Asks the user to confirm their GPS position on a map shown as a modal page. On appearing, it
 * centres the map on the current fix. Yes closes the modal and then raises LocationVerified; No
 * shows a retry alert and closes without raising it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VerifyLocationPage : ContentPage
    {
        /// <summary>
        /// Raised only from the Yes path, after the modal is popped.
        /// </summary>
        public event EventHandler LocationVerified;

        public VerifyLocationPage()
        {
            InitializeComponent();
        }

        private async void VerifyLocationPage_Appearing(object sender, EventArgs e)
        {
            try
            {
                var locator = Plugin.Geolocator.CrossGeolocator.Current;
                var position = await locator.GetPositionAsync();
                var bestLocation = new Xamarin.Forms.Maps.Position(position.Latitude, position.Longitude);

                // A radius of 0.005 miles is about 8 metres, so the user sees the few buildings
                // around the fix.
                MyMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(bestLocation, Xamarin.Forms.Maps.Distance.FromMiles(.005)));
            }
            catch (Exception)
            {
                // No position (permission denied, location off or a timeout) leaves the map where
                // it is and tells the user.
                await DisplayAlert("Accurate location needed!", "It may take the GPS a sec to update your location. Please wait and try again shortly.", "Ok");
            }
        }

        private async void btnYes_Clicked(object sender, EventArgs e)
        {                
            await Navigation.PopModalAsync();
            // Subscribers run once this page is already off the modal stack.
            LocationVerified?.Invoke(this, new EventArgs());
        }

        private async void btnNo_Clicked(object sender, EventArgs e)
        {
            await DisplayAlert("Accurate location needed!", "It may take the GPS a sec to update your location. Please wait and try again shortly.", "Ok");
            // No event is raised, so listeners treat this as unverified.
            await Navigation.PopModalAsync();
        }
    }
}
