/*
 * Builds a horizontal check box from an image and a label. Tapping either one flips IsChecked,
 * which swaps the image between the checked and unchecked pictures, and then raises CheckedChanged
 * with the new state. Setting IsChecked or Text in code only updates the view and raises no event.
 */
using System;
using Xamarin.Forms;

namespace RalsaVel
{
    public class Checkbox : StackLayout
    {
        readonly Image image;
        readonly Label label;
        private bool _isChecked;
        private string _text;

        private Action Changed;
        
        public event CheckedChangedEventHandler CheckedChanged;
        public delegate void CheckedChangedEventHandler(object sender, CheckedChangedEventArgs args);

        public class CheckedChangedEventArgs : EventArgs {
            public bool IsChecked { get; set; }
        }

        public double FontSize
        {
            get
            {
                return label.FontSize;
            }
            set
            {
                label.FontSize = value;
            }
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // The guard skips reloading the image when the value is unchanged; setting this
                // property never raises CheckedChanged, only a tap does.
                if(_isChecked != value)
                {
                    _isChecked = value;
                    image.Source = _isChecked ? "checkbox_checked_50.png" : "checkbox_unchecked_50.png";
                }
            }
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                // The text is also kept in _text, which starts as an empty string, so the first
                // comparison is against "".
                if(_text != value)
                {
                    _text = value;
                    label.Text = _text;
                }
            }
        }
        
        public Checkbox()
        {
            // The image starts on the unchecked picture, matching _isChecked's default of false.
            image = new Image { Source = "checkbox_unchecked_50.png", Margin = new Thickness(0,0,5,0), WidthRequest = 40, HeightRequest = 40, Aspect = Aspect.AspectFit};
            label = new Label { Text = "", VerticalOptions = LayoutOptions.Center };

            _text = "";
            
            Changed = () => { };
            Orientation = StackOrientation.Horizontal;
            
            // One recognizer is shared by the image and the label, so a tap on either flips the
            // state. The args carry the state after the flip: if it was false, handlers see
            // IsChecked true.
            var tapGestureRecognizer = new TapGestureRecognizer { Command = new Command(() =>
            {
                IsChecked = !IsChecked;

                if (CheckedChanged != null)
                {
                    CheckedChangedEventArgs args = new CheckedChangedEventArgs()
                    {
                        IsChecked = IsChecked
                    };
                    CheckedChanged(this, args);
                }
            })};
            
            image.GestureRecognizers.Add(tapGestureRecognizer);
            label.GestureRecognizers.Add(tapGestureRecognizer);
            
            Children.Add(image);
            Children.Add(label);
        }

        /// <summary>
        /// Repeats the tap command's flip-then-notify steps.
        /// </summary>
        void Click()
        {
            IsChecked = !IsChecked;

            if (CheckedChanged != null)
            {
                CheckedChangedEventArgs args = new CheckedChangedEventArgs()
                {
                    IsChecked = IsChecked
                };
                CheckedChanged(this, args);
            }
        }
    }
}
