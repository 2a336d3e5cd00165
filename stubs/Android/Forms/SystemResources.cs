// Stand-in for the Android system resources of Xamarin.Forms.Platform.Android: the device styles
// (Device.Styles keys such as "TitleStyle") that Application asks DependencyService for.
using System;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Builds a new dictionary on each call, mapping six Device.Styles keys to Label styles that
    /// set only the font size Device.GetNamedSize gives.
    /// </summary>
    internal class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            resources[Device.Styles.TitleStyleKey] = TextStyle(NamedSize.Title);
            resources[Device.Styles.SubtitleStyleKey] = TextStyle(NamedSize.Subtitle);
            resources[Device.Styles.BodyStyleKey] = TextStyle(NamedSize.Body);
            resources[Device.Styles.CaptionStyleKey] = TextStyle(NamedSize.Caption);
            resources[Device.Styles.ListItemTextStyleKey] = TextStyle(NamedSize.Medium);
            resources[Device.Styles.ListItemDetailTextStyleKey] = TextStyle(NamedSize.Small);
            return resources;
        }

        static Style TextStyle(NamedSize size)
        {
            var style = new Style(typeof(Label));
            style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) });
            return style;
        }
    }
}
