// Stand-in for Rg.Plugins.Popup's PopupNavigation: shows and closes popup pages. A popup is pushed
// like any modal page through Xamarin.Forms' modal navigation of the current main page, so the
// popup stack is the PopupPages on that modal stack.
using System;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        static readonly PopupNavigation instance = new PopupNavigation();

        PopupNavigation()
        {
        }

        public static PopupNavigation Instance
        {
            get { return instance; }
        }

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            return GetNavigation().PushModalAsync(page, animate);
        }

        /// <summary>Closes the popup on top; the top modal page must be a popup.</summary>
        public async Task PopAsync(bool animate = true)
        {
            INavigation navigation = GetNavigation();
            if (!(navigation.ModalStack.LastOrDefault() is PopupPage))
            {
                throw new InvalidOperationException("No popup is shown.");
            }
            await navigation.PopModalAsync(animate);
        }

        static INavigation GetNavigation()
        {
            Page mainPage = Application.Current?.MainPage;
            if (mainPage == null)
            {
                throw new InvalidOperationException("The application has no main page to show a popup over.");
            }
            return mainPage.Navigation;
        }
    }
}
