/*
 * Shows a PhotoBrowser's first photo on a modal page and closes it on request. Show skips a
 * browser with no photos, then builds and pushes the page on the main thread and remembers it in a
 * static field. Close takes and clears that field, and pops only when that page is still the top
 * modal. Share reports action button 0 through ActionButtonPressed.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace RalsaVel.Droid
{
    /// <summary>
    /// The Android photo viewer behind PhotoBrowser: a full-screen modal page with the photo, a
    /// Share button (action button 0 of ActionButtonPressed) and Close.
    /// </summary>
    public class PhotoBrowserImplementation : IPhotoBrowser
    {
        /// <summary>
        /// Static, so every instance of this class shares the one page last shown; Close reads and
        /// clears it.
        /// </summary>
        private static PhotoBrowserPage shownPage;

        public void Show(PhotoBrowser photoBrowser)
        {
            // A null browser, a null list and an empty list all return without showing anything,
            // since the page reads Photos[0].
            if (photoBrowser?.Photos == null || photoBrowser.Photos.Count == 0)
            {
                return;
            }
            // Page creation and navigation are queued to the main thread, so Show returns before
            // the page is pushed.
            Device.BeginInvokeOnMainThread(async () =>
            {
                var page = new PhotoBrowserPage(photoBrowser);
                shownPage = page;
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            });
        }

        public void Close()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var page = shownPage;
                shownPage = null;
                // If the page was already popped by its own Close button, or another modal sits
                // above it, nothing is popped.
                if (page != null && Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() == page)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }
            });
        }

        private class PhotoBrowserPage : ContentPage
        {
            public PhotoBrowserPage(PhotoBrowser browser)
            {
                // Only the first photo is shown, however many Photos holds.
                var photo = browser.Photos[0];
                Title = "Photos";
                BackgroundColor = Color.Black;

                var btnShare = new Button { Text = "Share" };
                btnShare.Clicked += (sender, e) => browser.ActionButtonPressed?.Invoke(0);
                var btnClose = new Button { Text = "Close" };
                // Pops directly and leaves shownPage set; a later Close then finds the page off
                // the stack and does nothing.
                btnClose.Clicked += async (sender, e) => await Navigation.PopModalAsync();

                Content = new StackLayout
                {
                    Padding = 10,
                    Children =
                    {
                        new Label { Text = photo.Title ?? "", HorizontalTextAlignment = TextAlignment.Center, TextColor = Color.White },
                        // A local path wins over a URL when a photo has both.
                        new Image
                        {
                            Aspect = Aspect.AspectFit,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Source = !string.IsNullOrEmpty(photo.Path) ? ImageSource.FromFile(photo.Path) : ImageSource.FromUri(new Uri(photo.URL))
                        },
                        new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Children = { btnShare, btnClose } }
                    }
                };
            }
        }
    }
}
