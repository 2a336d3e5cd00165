/*
 * Extends Label with two bindable properties, a corner radius and a background color, each wrapped
 * by a CLR property over GetValue and SetValue; nothing in this class draws with them.
 */
using Xamarin.Forms;

namespace RalsaVel {
    public class RoundedCornerLabel : Label {

        public RoundedCornerLabel() {
        }
        /// <summary>
        /// Defaults to 12 and binds OneWay, from source to label.
        /// </summary>
        public static readonly BindableProperty RoundedCornerRadiusProperty = BindableProperty.Create(
            nameof(RoundedCornerRadius),
            typeof(double),
            typeof(RoundedCornerLabel),
            12d,
            BindingMode.OneWay);

        public double RoundedCornerRadius {
            get { return (double)GetValue(RoundedCornerRadiusProperty); }
            set { SetValue(RoundedCornerRadiusProperty, value); }
        }

        /// <summary>
        /// Defaults to Color.Default and binds TwoWay, so label-side changes reach a bound source.
        /// </summary>
        public static readonly BindableProperty RoundedBackgroundColorProperty = BindableProperty.Create(
            nameof(RoundedBackgroundColor),
            typeof(Color),
            typeof(RoundedCornerLabel),
            Color.Default,
            BindingMode.TwoWay, propertyChanged: RoundedBackgroundColorPropertyChanged);

        public Color RoundedBackgroundColor {
            get { return (Color)GetValue(RoundedBackgroundColorProperty); }
            set { SetValue(RoundedBackgroundColorProperty, value); }
        }
        /// <summary>
        /// Runs after the stored value changes and assigns newValue back through the setter.
        /// </summary>
        static void RoundedBackgroundColorPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            ((RoundedCornerLabel)bindable).RoundedBackgroundColor = (Color)newValue;
        }
    }
}
