/*
 * A reusable content view that exposes its display settings as bindable properties. The settings
 * cover text, font, size, corner radius, width, shadow, text colour and three flags. Each property
 * is backed by a static BindableProperty field with a default value, so XAML, styles and bindings
 * can set it and change notifications fire. The constructor only builds the view from its compiled
 * markup. The class itself reads none of these values.
 */
using System;

using Xamarin.Forms;

namespace RalsaVel.Controls
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class ActionButton : ContentView
    {
        /// <summary>
        /// The default is null, so the view has no text until a caller sets one.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(ActionButton), null);
        /// <summary>
        /// The default family is "FontAwesomeSolid", so a caller that sets only Text still gets
        /// that family.
        /// </summary>
        public static readonly BindableProperty FontFamilyProperty =
            BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(ActionButton), "FontAwesomeSolid");
        /// <summary>
        /// The default is worked out once, when the class's static fields are initialised, and
        /// every instance then shares that same number.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(ActionButton), RalsaVel.Converters.FontSizeConverter.FromNamedSize(NamedSize.Medium));
        public static readonly BindableProperty RoundedCornerRadiusProperty =
            BindableProperty.Create(nameof(RoundedCornerRadius), typeof(double), typeof(ActionButton), null);
        /// <summary>
        /// This is an int with a default of 65. The Width property below hides the inherited double
        /// Width, so code that reaches the control through a View or VisualElement reference reads
        /// the laid-out width instead.
        /// </summary>
        public static readonly BindableProperty WidthProperty =
            BindableProperty.Create(nameof(Width), typeof(int), typeof(ActionButton), 65);
        /// <summary>
        /// The opacity and both offsets default to 0.0, which leaves the shadow at zero strength
        /// until set.
        /// </summary>
        public static readonly BindableProperty ShadowOpacityProperty =
            BindableProperty.Create(nameof(ShadowOpacity), typeof(double), typeof(ActionButton), 0.0d);
        public static readonly BindableProperty ShadowOpacityOffsetXProperty =
            BindableProperty.Create(nameof(ShadowOpacityOffsetX), typeof(double), typeof(ActionButton), 0.0d);
        public static readonly BindableProperty ShadowOpacityOffsetYProperty =
            BindableProperty.Create(nameof(ShadowOpacityOffsetY), typeof(double), typeof(ActionButton), 0.0d);
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(ActionButton), Color.White);
        /// <summary>
        /// AlreadyPressed defaults to false and Enabled to true.
        /// </summary>
        public static readonly BindableProperty AlreadyPressedProperty =
            BindableProperty.Create(nameof(AlreadyPressed), typeof(bool), typeof(ActionButton), false);
        public static readonly BindableProperty EnabledProperty =
            BindableProperty.Create(nameof(Enabled), typeof(bool), typeof(ActionButton), true);
        public static readonly BindableProperty HollowFontProperty =
            BindableProperty.Create(nameof(HollowFont), typeof(bool), typeof(ActionButton), false);

        /// <summary>
        /// Every wrapper reads and writes through GetValue and SetValue, so a value set here and
        /// one set by a binding are the same stored value.
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
        public string FontFamily
        {
            get => (string)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }
        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }
        public double RoundedCornerRadius
        {
            get => (double)GetValue(RoundedCornerRadiusProperty);
            set => SetValue(RoundedCornerRadiusProperty, value);
        }
        public Int32 Width
        {
            get => (Int32)GetValue(WidthProperty);
            set => SetValue(WidthProperty, value);
        }
        public double ShadowOpacity
        {
            get => (double)GetValue(ShadowOpacityProperty);
            set => SetValue(ShadowOpacityProperty, value);
        }
        public double ShadowOpacityOffsetX
        {
            get => (double)GetValue(ShadowOpacityOffsetXProperty);
            set => SetValue(ShadowOpacityOffsetXProperty, value);
        }
        public double ShadowOpacityOffsetY
        {
            get => (double)GetValue(ShadowOpacityOffsetYProperty);
            set => SetValue(ShadowOpacityOffsetYProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }
        public bool AlreadyPressed
        {
            get => (bool)GetValue(AlreadyPressedProperty);
            set => SetValue(AlreadyPressedProperty, value);
        }
        public bool Enabled
        {
            get => (bool)GetValue(EnabledProperty);
            set => SetValue(EnabledProperty, value);
        }
        public bool HollowFont
        {
            get => (bool)GetValue(HollowFontProperty);
            set => SetValue(HollowFontProperty, value);
        }

        /// <summary>
        /// InitializeComponent builds the child views from the markup; it must run before any child
        /// is used.
        /// </summary>
        public ActionButton()
        {
            InitializeComponent();
        }
    }
}
