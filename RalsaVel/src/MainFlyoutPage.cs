/*
 * Builds a flyout page from a caller-supplied menu page and detail page, wrapping the detail in a
 * NavigationPage, and passes OpenPOIfExists calls to a new POsPage.
 */
using Xamarin.Forms;

namespace RalsaVel
{
    public class MainFlyoutPage : FlyoutPage
    {
        public MainFlyoutPage(Page flyoutPage, Page detailPage, string title, string iconImageSource)
        {
            flyoutPage.Title = title;
            flyoutPage.IconImageSource = iconImageSource;
            Flyout = flyoutPage;
            // SplitOnPortrait shows flyout and detail side by side in portrait orientation.
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.SplitOnPortrait;

            NavigationPage.SetHasNavigationBar(this, false);
            Detail = new NavigationPage(detailPage);
        }
        public void OpenPOIfExists(int survey_po_id, bool show_assets_page)
        {
            // Each call builds a fresh POsPage rather than reusing one held by this flyout.
            var poPage = new POsPage();
            poPage.OpenPOIfExists(survey_po_id, show_assets_page);
        }
    }
}
