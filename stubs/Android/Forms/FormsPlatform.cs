// Stand-in for the page renderers and the modal navigation of Xamarin.Forms.Platform.Android (its
// Platform class). Forms holds back DisplayAlert and DisplayActionSheet until a page IsPlatformEnabled,
// which a renderer sets on the real phone, and nothing but the renderers sends Appearing/Disappearing.
// So this marks every page that is shown or put on a navigation stack platform-enabled and, after each
// change of what is on the screen (MainPage set, NavigationPage push/pop, FlyoutPage.Detail, modal
// push/pop), sends Disappearing to the pages that left the screen and Appearing to those now on it. It
// is the Application's navigation for modal pages (NavigationProxy.Inner), as on Android, where
// PushAsync outside a NavigationPage is not supported; setting MainPage drops the modal pages.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Xamarin.Forms.Platform.Android
{
    internal class FormsPlatform : INavigation
    {
        readonly Application application;
        readonly List<Page> modalStack = new List<Page>();
        readonly ConditionalWeakTable<Page, object> watched = new ConditionalWeakTable<Page, object>();
        List<Page> shown = new List<Page>();
        Page mainPage;

        public FormsPlatform(Application application)
        {
            this.application = application;
            application.NavigationProxy.Inner = this;
            application.PropertyChanged += OnApplicationPropertyChanged;
            application.DescendantAdded += (sender, e) => EnablePage(e.Element as Page);
            SetMainPage(application.MainPage);
        }

        /// <summary>The page on top of the screen: the last modal page, else MainPage.</summary>
        public Page TopPage => modalStack.LastOrDefault() ?? application.MainPage;

        void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage) && application.MainPage != mainPage)
            {
                SetMainPage(application.MainPage);
            }
        }

        void SetMainPage(Page page)
        {
            mainPage = page;
            modalStack.Clear();
            EnableTree(page);
            Refresh();
        }

        /// <summary>Marks a page platform-enabled, as its renderer would on the phone.</summary>
        static void EnablePage(Page page)
        {
            if (page != null && !page.IsPlatformEnabled)
            {
                page.IsPlatformEnabled = true;
            }
        }

        static void EnableTree(Page page)
        {
            if (page == null)
            {
                return;
            }
            EnablePage(page);
            foreach (var descendant in page.Descendants().OfType<Page>())
            {
                EnablePage(descendant);
            }
        }

        /// <summary>The pages on the screen for a page: a container and the pages it shows.</summary>
        void AddShown(Page page, List<Page> pages)
        {
            if (page == null)
            {
                return;
            }
            pages.Add(page);
            Watch(page);
            switch (page)
            {
                case NavigationPage navigation:
                    AddShown(navigation.CurrentPage, pages);
                    break;
                case FlyoutPage flyout:
                    AddShown(flyout.Flyout, pages);
                    AddShown(flyout.Detail, pages);
                    break;
            }
        }

        /// <summary>Listens to a container page for changes of the pages it shows.</summary>
        void Watch(Page page)
        {
            if (watched.TryGetValue(page, out _))
            {
                return;
            }
            watched.Add(page, null);
            switch (page)
            {
                case NavigationPage navigation:
                    navigation.Pushed += (sender, e) => Refresh();
                    navigation.Popped += (sender, e) => Refresh();
                    navigation.PoppedToRoot += (sender, e) => Refresh();
                    break;
                case FlyoutPage flyout:
                    flyout.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(FlyoutPage.Detail) || e.PropertyName == nameof(FlyoutPage.Flyout))
                        {
                            Refresh();
                        }
                    };
                    // Back closes an open menu first, as Android's flyout does.
                    flyout.BackButtonPressed += (sender, e) =>
                    {
                        if (flyout.IsPresented)
                        {
                            flyout.IsPresented = false;
                            e.Handled = true;
                        }
                    };
                    break;
            }
        }

        /// <summary>Sends Disappearing to the pages that left the screen, then Appearing to the new ones.</summary>
        void Refresh()
        {
            var now = new List<Page>();
            AddShown(TopPage, now);
            var before = shown;
            shown = now;
            foreach (var page in Enumerable.Reverse(before).Where(p => !now.Contains(p)))
            {
                ((IPageController)page).SendDisappearing();
            }
            foreach (var page in now.Where(p => !before.Contains(p)))
            {
                EnablePage(page);
                ((IPageController)page).SendAppearing();
            }
        }

        /// <summary>
        /// The hardware back key as Forms handles it: the top modal page first (popped when it does
        /// not handle the key), else MainPage. False when Forms leaves it to the activity.
        /// </summary>
        public bool SendBackButtonPressed()
        {
            var modal = modalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                {
                    application.NavigationProxy.PopModalAsync();
                }
                return true;
            }
            return application.MainPage?.SendBackButtonPressed() ?? false;
        }

        // ---- INavigation: the Application's modal navigation ----

        public IReadOnlyList<Page> ModalStack => modalStack.ToList();

        public IReadOnlyList<Page> NavigationStack => new List<Page>();

        public Task PushModalAsync(Page page)
        {
            return PushModalAsync(page, true);
        }

        public Task PushModalAsync(Page page, bool animated)
        {
            modalStack.Add(page);
            EnableTree(page);
            Refresh();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            return PopModalAsync(true);
        }

        public Task<Page> PopModalAsync(bool animated)
        {
            var page = modalStack.LastOrDefault();
            if (page == null)
            {
                return Task.FromResult<Page>(null);
            }
            modalStack.RemoveAt(modalStack.Count - 1);
            Refresh();
            return Task.FromResult(page);
        }

        public Task PushAsync(Page page)
        {
            return PushAsync(page, true);
        }

        public Task PushAsync(Page page, bool animated)
        {
            throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        }

        public Task<Page> PopAsync()
        {
            return PopAsync(true);
        }

        public Task<Page> PopAsync(bool animated)
        {
            throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.");
        }

        public Task PopToRootAsync()
        {
            return PopToRootAsync(true);
        }

        public Task PopToRootAsync(bool animated)
        {
            throw new InvalidOperationException("PopToRootAsync is not supported globally on Android, please use a NavigationPage.");
        }

        public void InsertPageBefore(Page page, Page before)
        {
            throw new InvalidOperationException("InsertPageBefore is not supported globally on Android, please use a NavigationPage.");
        }

        public void RemovePage(Page page)
        {
            throw new InvalidOperationException("RemovePage is not supported globally on Android, please use a NavigationPage.");
        }
    }
}
