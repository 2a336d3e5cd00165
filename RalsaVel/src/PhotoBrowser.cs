/*
 * Holds the settings for showing a list of photos and hands itself to the platform's IPhotoBrowser
 * implementation, found through the Xamarin.Forms DependencyService, to show or close the browser.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using static System.String;

namespace RalsaVel
{
    public class Photo
    {
        public string Path { get; set; }
        public string URL { get; set; }
        public string Title { get; set; }
    }

    public class PhotoBrowser
    {
        public List<Photo> Photos { get; set;}
        public System.Action<int> ActionButtonPressed { get; set; }
        public int StartIndex { get; set; }
        public bool EnableGrid { get; set;}

        public void Show()
        {
            // The whole object is passed, so its properties should be set before this call.
            DependencyService.Get<IPhotoBrowser>().Show(this);
        }

        /// <summary>
        /// Needs no instance because it only calls the platform service.
        /// </summary>
        public static void Close()
        {
            DependencyService.Get<IPhotoBrowser>().Close();
        }
    }
}
