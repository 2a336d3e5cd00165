/*
 * Builds the settings page and adds a picker for how long completed-checklist photos are kept in
 * public storage. The constructor loads the XAML layout, then the setup method does four things.
 * It wires a help dialog onto a label, reads the stored setting (writing a default when none
 * exists), selects the matching picker entry, and saves the picker's position whenever the user
 * changes it. The picker is created in code and appended to the XAML layout rather than declared
 * in XAML.
 */
using RalsaVel.Models;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Cryptography;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            // Must run first, because it creates lblSavePhotos and layoutSettings, which the setup
            // method uses.
            InitializeComponent();
            SetUpSavePhotosSetting();
        }

        void SetUpSavePhotosSetting()
        {
            // Tapping the label only shows a help dialog; it changes no setting.
            this.lblSavePhotos.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    string message = "When you complete a checklist, you have the option of saving" +
                        " a copy of your photos in public storage, so you can access them outside the" +
                        " app if you need to.\r\n\r\nFor iPhone, this means photos will be available in" +
                        " the built-in Files app. For Android, photos will be in a folder called" +
                        " Vantage Point.\r\n\r\nTo change the setting, change the value in the dropdown list below.";
                    this.DisplayAlert("Save Photos In Public Storage", message, "Ok");
                })
            });

            // Entry order matters, because the switch below and the change handler both work with
            // positions 0 to 3.
            BorderlessPicker pickSavePhotos = new BorderlessPicker();
            pickSavePhotos.Items.Add("Never");
            pickSavePhotos.Items.Add("For 7 Days");
            pickSavePhotos.Items.Add("For 30 Days");
            pickSavePhotos.Items.Add("Forever, Until I Delete Them");
            pickSavePhotos.HorizontalOptions = new LayoutOptions() { Alignment = LayoutAlignment.Fill, Expands = true };

            int? savePhotosSetting = app_settings.GetIntValue("SavePhotosInPublicStorage");
            // On first visit a missing setting is stored as the week value, so the page then shows
            // "For 7 Days" selected.
            if (savePhotosSetting == null)
            {
                app_settings.SetValue("SavePhotosInPublicStorage", (int)SecondsInPublicStorage.Week);
                savePhotosSetting = (int)SecondsInPublicStorage.Week;
            }

            if (savePhotosSetting != null)
            {
                // Each known enum value selects its entry and applies the page's font and color. A
                // stored value matching no case leaves the picker unselected with its default
                // styling.
                switch ((int)savePhotosSetting)
                {
                    case (int)SecondsInPublicStorage.Never:
                        pickSavePhotos.SelectedIndex = 0;
                        pickSavePhotos.FontFamily = "GalanoGrotesque";
                        pickSavePhotos.TextColor = Color.FromHex("#ff6249");
                        pickSavePhotos.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        break;

                    case (int)SecondsInPublicStorage.Week:
                        pickSavePhotos.SelectedIndex = 1;
                        pickSavePhotos.FontFamily = "GalanoGrotesque";
                        pickSavePhotos.TextColor = Color.FromHex("#ff6249");
                        pickSavePhotos.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        break;

                    case (int)SecondsInPublicStorage.Month:
                        pickSavePhotos.SelectedIndex = 2;
                        pickSavePhotos.FontFamily = "GalanoGrotesque";
                        pickSavePhotos.TextColor = Color.FromHex("#ff6249");
                        pickSavePhotos.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        break;

                    case (int)SecondsInPublicStorage.Forever:
                        pickSavePhotos.SelectedIndex = 3;
                        pickSavePhotos.FontFamily = "GalanoGrotesque";
                        pickSavePhotos.TextColor = Color.FromHex("#ff6249");
                        pickSavePhotos.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        break;
                }
            }

            // Attached only after the initial selection, so setting SelectedIndex above does not
            // trigger a write back. The handler stores the selected position, 0 to 3, under the
            // same key.
            pickSavePhotos.SelectedIndexChanged += (s, a) =>
            {
                app_settings.SetValue("SavePhotosInPublicStorage", pickSavePhotos.SelectedIndex);
            };

            // Appended after the children declared in XAML, so the picker appears at the end of
            // the layout.
            layoutSettings.Children.Add(pickSavePhotos);
        }
    }
}
