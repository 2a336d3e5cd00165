using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Service;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    /// <summary>
    /// "View Site Assets": the assets at a site's location with their property values and when each
    /// was last surveyed. Tapping an asset starts the project's asset checklist for it; "Add New
    /// Asset" opens NewAssetPage.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AssetPage : ContentPage
    {
        /// <summary>
        /// One list row: one asset (location_asset_line_no) of the location.
        /// </summary>
        public class asset_row
        {
            public int location_asset_line_no { get; set; }
            public string asset_str { get; set; }
            public string properties_str { get; set; }
            public string last_surveyed_str { get; set; }
        }

        private survey_po _survey_po;

        /// <summary>
        /// First() throws if no survey_po row has this id.
        /// </summary>
        public AssetPage(int survey_po_id)
        {
            InitializeComponent();

            lock (SQLiteRepository.DbLockObject)
            {
                _survey_po = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Where(c => c.id == survey_po_id).First();
            }
        }

        /// <summary>
        /// Loads on every appearance, so the list is fresh when NewAssetPage returns here.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadAssets();
        }

        /// <summary>
        /// Reads the location's asset property values from the server, or from the synced
        /// location_asset_property table when the server cannot be reached, names them by the
        /// customer group's properties and adds the last survey times (unknown while offline).
        /// </summary>
        private async void LoadAssets()
        {
            List<location_asset_property> values = new List<location_asset_property>();
            List<v_location_asset_survey_times> times = null;

            if (_survey_po.location_id != null)
            {
                int location_id = _survey_po.location_id.Value;
                try
                {
                    values = await DownloadService.GetInstance().GetAllAssetPropertiesForLocation(location_id);
                }
                catch (Exception)
                {
                    lock (SQLiteRepository.DbLockObject)
                    {
                        values = AppSingleton.Instance.SQLiteDB.conn.Table<location_asset_property>().Where(c => c.location_id == location_id).ToList();
                    }
                }

                try
                {
                    times = await DownloadService.GetInstance().GetLastAssetSurveyTimesForLocationId(location_id);
                }
                catch (Exception)
                {
                }
            }

            List<customer_group_asset_property> props = null;
            lock (SQLiteRepository.DbLockObject)
            {
                props = AppSingleton.Instance.SQLiteDB.conn.Table<customer_group_asset_property>().Where(c => c.customer_group_id == _survey_po.customer_group_id && c.is_deleted == false).ToList();
            }

            List<asset_row> rows = new List<asset_row>();
            foreach (var asset in values.Where(c => !c.is_deleted).GroupBy(c => c.location_asset_line_no).OrderBy(g => g.Key))
            {
                // Values are shown in the customer group's property order; values of deleted or
                // unknown properties, photos and empty values are left out.
                StringBuilder sb = new StringBuilder();
                foreach (var v in asset.OrderBy(c => c.customer_group_asset_property_line_no))
                {
                    var prop = props.FirstOrDefault(c => c.line_no == v.customer_group_asset_property_line_no);
                    if (prop != null && prop.property_type_id != (int)NewAssetPage.PropertyType.IMAGE && !string.IsNullOrWhiteSpace(v.value))
                    {
                        sb.Append((prop.name ?? "").Trim() + ": " + v.value.Trim() + "\n");
                    }
                }

                var time = times?.FirstOrDefault(c => c.location_asset_line_no == asset.Key);
                string last_surveyed;
                if (times == null)
                {
                    last_surveyed = "unknown";
                }
                else if (time?.last_surveyed_on == null)
                {
                    last_surveyed = "never";
                }
                else
                {
                    last_surveyed = time.last_surveyed_on.Value.ToString("M/d/yyyy h:mm tt");
                }

                rows.Add(new asset_row
                {
                    location_asset_line_no = asset.Key,
                    asset_str = "Asset #" + asset.Key,
                    properties_str = sb.ToString().TrimEnd('\n'),
                    last_surveyed_str = "Last surveyed: " + last_surveyed,
                });
            }

            aiLoading.IsRunning = false;
            aiLoading.IsVisible = false;
            lstAssets.ItemsSource = rows;
            lstAssets.IsVisible = rows.Count > 0;
            lblNoAssets.IsVisible = rows.Count == 0;
        }

        private async void btnAddAsset_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NewAssetPage(_survey_po.id));
        }

        private async void lstAssets_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
            {
                return;
            }
            ((ListView)sender).SelectedItem = null;

            await BeginSurvey(((asset_row)e.Item).location_asset_line_no);
        }

        /// <summary>
        /// Starts the project's asset checklist (projects_for_asset_survey_map.default_survey_id) for
        /// one asset through NewAssetPage.BeginSurvey, with the asset's line number on the visit.
        /// </summary>
        private async Task BeginSurvey(int location_asset_line_no)
        {
            survey selected_survey = null;
            lock (SQLiteRepository.DbLockObject)
            {
                var map = AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().Where(c => c.project_id == _survey_po.project_id).FirstOrDefault();
                if (map != null && map.default_survey_id != null)
                {
                    long survey_id = map.default_survey_id.Value;
                    selected_survey = AppSingleton.Instance.SQLiteDB.conn.Table<survey>().Where(c => c.id == survey_id).FirstOrDefault();
                }
            }

            if (selected_survey == null)
            {
                await DisplayAlert("Whoops!", "There is no asset checklist for this site. Please submit a ticket if this keeps happening!", "Ok");
                return;
            }

            await NewAssetPage.BeginSurvey(_survey_po, selected_survey.id.Value, null, location_asset_line_no);
        }
    }
}
