/*
 * Presents ten fixed colour choices in a popup page and reports the one the user taps. The
 * constructor attaches a tap command to each colour label and marks the label matching the current
 * colour with the CHECKMARK glyph. A tap runs ReturnColor, which raises ColorPicked with the
 * chosen enum value and then pops the modal page, while the cancel handler only pops it.
 * GetColorForColorPickerColor is a static lookup that turns a ColorPickerColors value into a
 * Xamarin.Forms Color.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ColorPickerPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Raised once per colour tap when it has subscribers, before the page is popped;
        /// cancelling never raises it.
        /// </summary>
        public event ColorPickedEventHandler ColorPicked;

        /// <summary>
        /// Text placed on the selected label; every other label gets null, so at most one shows the
        /// glyph.
        /// </summary>
        static readonly string CHECKMARK = "\uf00c";

        /// <summary>
        /// Maps each enum value to a fixed colour, e.g. ORANGE gives RGB 255, 106, 0; any value not
        /// listed in the switch falls back to Color.Red.
        /// </summary>
        public static Color GetColorForColorPickerColor(ColorPickerColors c)
        {
            switch (c)
            {
                case ColorPickerColors.RED:
                    return Color.Red;
                case ColorPickerColors.ORANGE:
                    return Color.FromRgb(255, 106, 0);
                case ColorPickerColors.YELLOW:
                    return Color.FromRgb(255, 216, 0);
                case ColorPickerColors.GREEN:
                    return Color.FromRgb(0, 255, 0);
                case ColorPickerColors.BLUE:
                    return Color.Blue;
                case ColorPickerColors.INDIGO:
                    return Color.FromRgb(75, 0, 130);
                case ColorPickerColors.PURPLE:
                    return Color.FromRgb(178, 0, 255);
                case ColorPickerColors.BROWN:
                    return Color.FromRgb(127, 51, 0);
                case ColorPickerColors.BLACK:
                    return Color.Black;
                case ColorPickerColors.WHITE:
                    return Color.White;
            }
            return Color.Red;
        }

        /// <summary>
        /// With no argument the RED label starts marked.
        /// </summary>
        public ColorPickerPage(ColorPickerColors currentColor = ColorPickerColors.RED)
        {
            // Must run first, since the labels referenced below are created here.
            InitializeComponent();

            // Each label gets its own command with its enum value captured in the lambda, so a tap
            // on lblGreen calls ReturnColor(GREEN).
            lblRed.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.RED); })
            });
            lblOrange.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.ORANGE); })
            });
            lblYellow.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.YELLOW); })
            });
            lblGreen.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.GREEN); })
            });
            lblBlue.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.BLUE); })
            });
            lblIndigo.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.INDIGO); })
            });
            lblPurple.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.PURPLE); })
            });
            lblBrown.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.BROWN); })
            });
            lblBlack.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.BLACK); })
            });
            lblWhite.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { ReturnColor(ColorPickerColors.WHITE); })
            });

            // The mark is set only here; tapping a label closes the page rather than moving the
            // mark.
            SetCheckMark(currentColor);
        }

        /// <summary>
        /// Writes every label's Text, so calling it again clears the old mark; a value outside the
        /// ten listed leaves all labels empty.
        /// </summary>
        void SetCheckMark(ColorPickerColors currentColor)
        {
            lblRed.Text = currentColor == ColorPickerColors.RED ? CHECKMARK : null;
            lblOrange.Text = currentColor == ColorPickerColors.ORANGE ? CHECKMARK : null;
            lblYellow.Text = currentColor == ColorPickerColors.YELLOW ? CHECKMARK : null;
            lblGreen.Text = currentColor == ColorPickerColors.GREEN ? CHECKMARK : null;
            lblBlue.Text = currentColor == ColorPickerColors.BLUE ? CHECKMARK : null;
            lblIndigo.Text = currentColor == ColorPickerColors.INDIGO ? CHECKMARK : null;
            lblPurple.Text = currentColor == ColorPickerColors.PURPLE ? CHECKMARK : null;
            lblBrown.Text = currentColor == ColorPickerColors.BROWN ? CHECKMARK : null;
            lblBlack.Text = currentColor == ColorPickerColors.BLACK ? CHECKMARK : null;
            lblWhite.Text = currentColor == ColorPickerColors.WHITE ? CHECKMARK : null;
        }

        /// <summary>
        /// async void because it is invoked from a command lambda; the null check skips the event
        /// when no one has subscribed, but the page still closes.
        /// </summary>
        async void ReturnColor(ColorPickerColors c)
        {
            if (ColorPicked != null)
            {
                ColorPickedEventArgs args = new ColorPickedEventArgs
                {
                    Color = c
                };
                ColorPicked(this, args);
            }
            // Runs after the event handlers have returned, since the event is invoked
            // synchronously before this await.
            await Navigation.PopModalAsync();
        }

        async void btnCancel_Clicked(object sender, EventArgs e)
        {
            // Closes without raising ColorPicked, so subscribers see no selection.
            await Navigation.PopModalAsync();
        }
    }
}
