/*
 * Shows a map centred on a given position; Save raises MapPointMoved with the visible map's centre
 * as the chosen point and closes the modal page, while Cancel closes it without raising the event.
 */
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPointPage : ContentPage
    {
        public event MapPointMovedEventHandler MapPointMoved;

        public MapPointPage(Position position)
        {
            InitializeComponent();

            // Starts zoomed to 0.005 miles around the given position.
            MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMiles(0.005)));

        }

        private async void btnSave_Clicked(object sender, System.EventArgs e)
        {
            // With no visible region yet, nothing is raised but the page still closes.
            if (MyMap.VisibleRegion != null)
            {
                MapPointMoved?.Invoke(this, new MapPointMovedEventArgs { NewPosition = MyMap.VisibleRegion.Center });
            }

            await Navigation.PopModalAsync();
        }

        private async void btnCancel_Clicked(object sender, System.EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
