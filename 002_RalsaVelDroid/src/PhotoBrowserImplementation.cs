using System;
using System.Linq;
using Xamarin.Forms;

namespace RalsaVel.Droid
{
    /// <summary>
    /// The Android photo viewer behind PhotoBrowser: a full-screen modal page with one photo at a
    /// time, Previous/Next when there are several, a Share button that calls ActionButtonPressed
    /// with the index of the photo shown, and Close.
    /// </summary>
    public class PhotoBrowserImplementation : IPhotoBrowser
    {
        private static PhotoBrowserPage shownPage;

        public void Show(PhotoBrowser photoBrowser)
        {
            if (photoBrowser?.Photos == null || photoBrowser.Photos.Count == 0)
            {
                return;
            }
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
                if (page != null && Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() == page)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }
            });
        }

        private class PhotoBrowserPage : ContentPage
        {
            private readonly PhotoBrowser browser;
            private readonly Image image = new Image { Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.FillAndExpand };
            private readonly Label lblTitle = new Label { HorizontalTextAlignment = TextAlignment.Center, TextColor = Color.White };
            private readonly Label lblPosition = new Label { HorizontalTextAlignment = TextAlignment.Center, TextColor = Color.White };
            private readonly Button btnPrevious = new Button { Text = "Previous" };
            private readonly Button btnNext = new Button { Text = "Next" };
            private int index;

            public PhotoBrowserPage(PhotoBrowser browser)
            {
                this.browser = browser;
                index = Math.Max(0, Math.Min(browser.StartIndex, browser.Photos.Count - 1));
                Title = "Photos";
                BackgroundColor = Color.Black;

                var btnShare = new Button { Text = "Share" };
                btnShare.Clicked += (sender, e) => browser.ActionButtonPressed?.Invoke(index);
                var btnClose = new Button { Text = "Close" };
                btnClose.Clicked += async (sender, e) => await Navigation.PopModalAsync();
                btnPrevious.Clicked += (sender, e) => ShowPhoto(index - 1);
                btnNext.Clicked += (sender, e) => ShowPhoto(index + 1);

                Content = new StackLayout
                {
                    Padding = 10,
                    Children =
                    {
                        lblTitle,
                        image,
                        lblPosition,
                        new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Children = { btnPrevious, btnNext } },
                        new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Children = { btnShare, btnClose } }
                    }
                };
                ShowPhoto(index);
            }

            private void ShowPhoto(int newIndex)
            {
                if (newIndex < 0 || newIndex >= browser.Photos.Count)
                {
                    return;
                }
                index = newIndex;
                var photo = browser.Photos[index];
                // A local path wins over a URL when a photo has both.
                image.Source = !string.IsNullOrEmpty(photo.Path)
                    ? ImageSource.FromFile(photo.Path)
                    : ImageSource.FromUri(new Uri(photo.URL));
                lblTitle.Text = photo.Title ?? "";
                lblPosition.Text = (index + 1) + " / " + browser.Photos.Count;
                lblPosition.IsVisible = browser.Photos.Count > 1;
                btnPrevious.IsVisible = browser.Photos.Count > 1;
                btnNext.IsVisible = browser.Photos.Count > 1;
                btnPrevious.IsEnabled = index > 0;
                btnNext.IsEnabled = index < browser.Photos.Count - 1;
            }
        }
    }
}
