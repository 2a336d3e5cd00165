/*
 * Gives other code direct access to this page's XAML-defined title label, text label and button
 * through read-only properties.
 */
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlertPage : ContentPage
    {
        public Label LblTitle => lblTitle;
        public Label LblText => lblText;
        public Button Button1 => btn1;

        public AlertPage()
        {
            // Assigns the named controls that the properties return.
            InitializeComponent();
        }
    }
}
