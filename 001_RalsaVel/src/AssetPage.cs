using Xamarin.Forms;

namespace RalsaVel
{
    /// <summary>
    /// "View Site Assets": the assets at a site's location.
    /// </summary>
    public partial class AssetPage : ContentPage
    {
        private int _survey_po_id;

        public AssetPage(int survey_po_id)
        {
            _survey_po_id = survey_po_id;
            Title = "Site Assets";
        }
    }
}
