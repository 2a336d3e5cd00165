/*
 * Downloads map points for the current filters, draws one pin per point with coordinates, and
 * previews the tapped pin's photo so its position can be moved. Filter state lives in
 * _filterColumns and the technician and date fields; the constructor seeds them and FilterPage
 * replaces them, and each change ends in LoadMapPoints. Tapping a pin records the selection that
 * Accept needs, and a saved move triggers another LoadMapPoints, which clears that selection.
 */
using RalsaVel.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
	/// <summary>
	/// A ContentPage that loads map points and previews their photos, so the user can spot a photo that may have incorrect geocoordinates.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CorrectMapPointsPage : ContentPage
	{
		/// <summary>
		/// Handed to FilterPage as its starting state and replaced wholesale by the list FilterPage
		/// returns.
		/// </summary>
		private List<FilterColumn> _filterColumns = new List<FilterColumn>(); //List of filters to send to server

		private int? project_id;
		private int? order_number;
		private int? customer_group_id;
		private int? location_no;
		private string technician;
		private DateTime? range_start;
		private DateTime? range_end;

		/// <summary>
		/// Cleared on every LoadMapPoints, so after any reload the user must tap a pin again before
		/// Accept will proceed.
		/// </summary>
		private Guid? selected_uuid; //uuid of map point image that user may elect to correct gps data on
		private string selected_url; //url of map point image that user may elect to correct gps data on
		private Position selected_position; //where that map point is drawn

		public event MapPointMovedEventHandler MapPointMoved;

		public CorrectMapPointsPage()
		{
			InitializeComponent();

			//Setting default filter values
			Models.user user = AppSingleton.Instance.SQLiteDB.GetUser();

			if(!string.IsNullOrEmpty(user.first_name) &&
			   !string.IsNullOrEmpty(user.last_name))
			{
				// If either name is empty, technician stays null, no Technician filter is added
				// and the button shows a count of 1.
				technician = user.first_name + " " + user.last_name;
			}

			// Midnight 30 days back; range_end stays null, so the window has no upper bound.
			range_start = DateTime.Today.AddDays(-30);

			// The count is the default filters set: the start date, and the technician when named.
			btnFilter.Text = "Change Filters (" + (technician != null ? 2 : 1) + ")";

			// The default filters as FilterPage shows them, one switch each.
			if (technician != null)
			{
				_filterColumns.Add(new FilterColumn()
				{
					ColumnName = "Technician",
					HideSelectAllOption = true,
					Options = new List<FilterOption>() { new FilterOption() { Text = technician, IsChecked = true } }
				});
			}
			_filterColumns.Add(new FilterColumn()
			{
				ColumnName = "Date",
				HideSelectAllOption = true,
				Options = new List<FilterOption>() { new FilterOption() { Text = "Last 30 Days", IsChecked = true } }
			});

            // Opens the photo currently in the preview; the title falls back to an empty string
            // when no URL is selected.
            imgPreview.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => 
                {
                    new PhotoBrowser()
                    {
                        Photos = new List<Photo>()
                        {
                            new Photo()
                            {
                                URL = (imgPreview.Source as UriImageSource).Uri.ToString(),
                                Title = selected_url ?? ""
                            }
                        },
                        ActionButtonPressed = (index) =>
                        {
                            // Index 0 shares the previewed image, re-fetched with caching off;
                            // every other index does nothing.
                            switch (index)
                            {
                                case 0:
                                    AppSingleton.Instance.ShareImage(new UriImageSource() { Uri = (imgPreview.Source as UriImageSource).Uri, CachingEnabled = false });
                                    break;
                                default:
                                    break;
                            }
                        }
                    }.Show();
                })
            });

			// Runs as async void, so the constructor returns before the download finishes and the
			// loading overlay covers the wait.
			LoadMapPoints();
		}

		private async void BtnFilter_Clicked(object sender, EventArgs e)
		{
			FilterPage filterPage = new FilterPage(_filterColumns);
			filterPage.FiltersSelected += (s, args) =>
			{
				_filterColumns = args.Filters;
				// The technician becomes the first checked option's text, or null when the column
				// is absent or nothing is checked.
				technician = _filterColumns.FirstOrDefault(c => c.ColumnName == "Technician")?.Options.FirstOrDefault(c => c.IsChecked)?.Text;
				// Any checked option in the Date column gives the same fixed 30-day window; the
				// option text is not read.
				range_start = _filterColumns.Any(c => c.ColumnName == "Date" && c.Options.Any(o => o.IsChecked)) ? DateTime.Today.AddDays(-30) : (DateTime?)null;
				// Counts checked options across all columns, e.g. one technician plus the date
				// option gives "Change Filters (2)".
				btnFilter.Text = "Change Filters (" + _filterColumns.Sum(c => c.Options.Count(o => o.IsChecked)) + ")";
				LoadMapPoints();
			};
			await Navigation.PushModalAsync(filterPage);
		}

		private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
			await Navigation.PopAsync();
        }

		private async void BtnAccept_Clicked(object sender, EventArgs e)
		{
			if (selected_uuid == null)
			{
				await DisplayAlert("Whoops!", "Please tap a point on the map first.", "Ok");
				return;
			}

			// Copied to a local so the save targets the point chosen now, even though a reload
			// clears selected_uuid.
			Guid uuid = selected_uuid.Value;
			MapPointPage mapPointPage = new MapPointPage(selected_position);
			mapPointPage.MapPointMoved += async (s, args) =>
			{
				// On success the reload redraws the pin at its stored position; on failure the
				// pins are left as they were.
				if (await UploadService.AdjustCoordinatesForAnswer(uuid, (decimal)args.NewPosition.Latitude, (decimal)args.NewPosition.Longitude))
				{
					LoadMapPoints();
				}
				else
				{
					await DisplayAlert("Whoops!", "The new location could not be saved. Please check your internet connection and try again.", "Ok");
				}
			};
			await Navigation.PushModalAsync(mapPointPage);
		}


		private async void LoadMapPoints()
		{
			// Pins, preview and selection are reset before downloading, so a stale pin cannot be
			// accepted.
			ShowLoadingOverlay();
			MyMap.Pins.Clear();
			imgPreview.Source = null;
			imgPreview.IsVisible = false;
			selected_uuid = null;
			selected_url = null;

			//Get Map Dots like the TimelapsePage
			try
			{
				List<Models.v_map_dots> map_points = await Service.DownloadService.GetInstance().GetAllMapPoints(project_id, order_number, customer_group_id, location_no, technician, range_start, range_end);

				// Bounding box of drawn pins, e.g. latitudes 40 and 42 give minLat 40 and maxLat
				// 42.
				decimal? minLat = null, minLon = null, maxLat = null, maxLon = null; //To find region the pins are drawn to

				foreach (var a in map_points)
				{
					// A point without coordinates cannot be drawn, so it gets no pin.
					if (a.lat == null || a.lon == null) { continue; }
					if (minLat == null || minLat > a.lat) { minLat = a.lat; }
					if (minLon == null || minLon > a.lon) { minLon = a.lon; }
					if (maxLat == null || maxLat < a.lat) { maxLat = a.lat; }
					if (maxLon == null || maxLon < a.lon) { maxLon = a.lon; }

					var pin = new Pin()
					{
						Position = new Xamarin.Forms.Maps.Position((double)(a.lat.Value), (double)(a.lon.Value))
					};
					// The handler captures this iteration's point and pin, so each marker selects
					// its own record.
					pin.MarkerClicked += (s, evt) =>
					{
						selected_uuid = a.uuid;
						selected_url = a.image_url;
						selected_position = pin.Position;

						if (!String.IsNullOrEmpty(a.image_url))
						{
							// new Uri throws on a malformed string, and that exception arises
							// inside the marker handler rather than in the surrounding try.
							this.imgPreview.Source = new UriImageSource()
							{
								Uri = new Uri(a.image_url)
							};
							imgPreview.IsVisible = true;
						}
						else
						{
							imgPreview.Source = null;
							imgPreview.IsVisible = false;
						}
					};

					MyMap.Pins.Add(pin);
				}

				//Center the map on the middle of the drawn pins
				if (minLat.HasValue && minLon.HasValue && maxLat.HasValue && maxLon.HasValue)
				{
					// With latitudes 40 and 42 the centre latitude is 41; the 100-mile radius is
					// fixed regardless of spread.
					decimal latAvg = (minLat.Value + maxLat.Value) / 2;
					decimal lonAvg = (minLon.Value + maxLon.Value) / 2;
					var position = new Xamarin.Forms.Maps.Position((double)latAvg, (double)lonAvg);

					MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMiles(100)));
				}
			}
			catch(System.Exception e)
			{
				MyMap.Pins.Clear();
				imgPreview.Source = null;
				imgPreview.IsVisible = false;
				await DisplayAlert("Whoops!", "We had some trouble downloading map points. Please check your internet connection and try again later.", "Ok");
				selected_uuid = null;
				selected_url = null;

				// After the alert the page closes, returning the user to the previous page.
				await Navigation.PopAsync();
			}
			finally
			{
				// Runs on success and failure alike, so the overlay never stays up.
				HideLoadingOverlay();
			}
		}

		private void ShowLoadingOverlay()
		{
			layoutLoading.IsVisible = true;
			aiLoading.IsRunning = true;
		}

		private void HideLoadingOverlay()
		{
			aiLoading.IsRunning = false;
			layoutLoading.IsVisible = false;
		}
	}
}
