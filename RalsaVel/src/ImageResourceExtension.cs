/*
 * A XAML markup extension that turns its Source resource name into an ImageSource. The image is
 * loaded from the embedded resources of this extension's own assembly.
 */
namespace RalsaVel
{
    using System;
    using System.Reflection;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // With no Source set, the extension yields null instead of an image.
            if (this.Source == null)
            {
                return null;
            }

            var imageSource = ImageSource.FromResource(this.Source, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
            return imageSource;
        }
    }
}
