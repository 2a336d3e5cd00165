/*
 * Collects a support request with the customer and city shown from an optional survey PO, a set of
 * picker answers, contact details and at most one image attached from the camera, a sketch or a
 * file. Every attachment is stored as <uuid>.jpg in a folder named by a uuid made for this page.
 * The camera, sketch, file and rotate paths all finish the same way: they read the file, make a
 * resized copy, call resizeContainers, show the copy and set _photoPath. The tap, rotate and
 * browser handlers read that shared path. On submit the page writes a JSON record into the folder,
 * copies the database there, zips the folder, inserts the record and starts uploads. While the
 * preview is resized or the device turns, the page keeps the scroll offset by detaching its
 * Scrolled handler, scrolling back to the saved offset and attaching the handler again.
 */
using RalsaVel.Controls;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using Plugin.DeviceOrientation;
using Plugin.DeviceOrientation.Abstractions;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SupportPage : ContentPage
    {
        /// <summary>
        /// These strings are the picker choices and are copied verbatim into the record's issue,
        /// urgency and contact_preference fields at submit, so rewording them changes the submitted
        /// data.
        /// </summary>
        public List<string> Issues = new List<string> { "I need help with a job/checklist.", "I need help using the app.", "The app is broken." };
        public List<string> Urgencies = new List<string> { "Respond today.", "Respond this week.", "Urgent! Respond ASAP.", "Not urgent." };
        public List<string> ContactPreference = new List<string> { "By Email", "By Phone", "Don't Care" };
        /// <summary>
        /// Full path of the current attachment. It stays null until a camera, sketch or file action
        /// succeeds, and the tap, rotate and browser handlers return early while it is empty.
        /// </summary>
        string _photoPath;
        /// <summary>
        /// One id per page instance. It names the request folder, the image &lt;uuid&gt;.jpg, the
        /// JSON file, the zip and the record's uuid, so each new page writes to a fresh folder.
        /// </summary>
        String _uuid;
        /// <summary>
        /// Milliseconds since the epoch, taken when the page is built, and sent as start_datetime.
        /// end_datetime is taken at submit.
        /// </summary>
        long _formOpenedOn;
        survey_po _surveyPO;
        /// <summary>
        /// Last scroll offset recorded by scrollAll_Scrolled. It is restored after the preview is
        /// resized and after an orientation change.
        /// </summary>
        double _scrollY;
        public SupportPage(survey_po surveyPO = null, string email = null)
        {
            // The id and the start time are set before anything else, so every handler and the
            // submit use the same folder and start time.
            _uuid = Guid.NewGuid().ToString();
            _formOpenedOn = DateTimeUtil.GetMillisSinceEpoch();

            InitializeComponent();

            // The app-wide event is followed only while the page shows, so it does not keep a
            // closed page alive.
            Appearing += (s, a) => CrossDeviceOrientation.Current.OrientationChanged += Current_OrientationChanged;
            Disappearing += (s, a) => CrossDeviceOrientation.Current.OrientationChanged -= Current_OrientationChanged;

            // Urgency and contact preference start on their first entry, but the issue picker has
            // no selection, so the user must choose one before the submit check passes.
            pickerIssue.ItemsSource = Issues;
            pickerUrgency.ItemsSource = Urgencies;
            pickerUrgency.SelectedIndex = 0;
            pickerContactPreference.ItemsSource = ContactPreference;
            pickerContactPreference.SelectedIndex = 0;
            txtEmail.Text = email ?? "";

            _surveyPO = surveyPO;

            // The customer row appears only when a survey PO with a non-blank group name is
            // passed. Otherwise both its label and field are hidden.
            if (_surveyPO != null && !string.IsNullOrWhiteSpace(_surveyPO.customer_group_name))
            {
                lblCustomer.IsVisible = true;
                txtCustomer.IsVisible = true;
                txtCustomer.Text = _surveyPO.customer_group_name;
            }
            else
            {
                lblCustomer.IsVisible = false;
                txtCustomer.IsVisible = false;
            }

            // The city/state row needs both values to be non-blank. For example, a city with a
            // blank state hides the whole row instead of showing "City, ".
            if ((_surveyPO != null) && !string.IsNullOrWhiteSpace(_surveyPO.install_city) && !string.IsNullOrWhiteSpace(_surveyPO.install_state))
            {
                lblCityState.IsVisible = true;
                txtCityState.IsVisible = true;
                txtCityState.Text = _surveyPO.install_city + ", " + _surveyPO.install_state;
            }
            else
            {
                lblCityState.IsVisible = false;
                txtCityState.IsVisible = false;
            }

            // Three round buttons are added to slh in this order: camera, sketch, file. Their tap
            // handlers are attached at the end of the constructor, once resizeContainers and the
            // preview controls exist.
            var iconCamera = new ActionButton
            {
                Text = "\uf030",
                FontSize = 25,
                WidthRequest = 55,
                HeightRequest = 55,
                RoundedCornerRadius = 30,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            slh.Children.Add(iconCamera);

            var iconSketch = new ActionButton
            {
                Text = "\uf044",
                FontSize = 25,
                WidthRequest = 55,
                HeightRequest = 55,
                RoundedCornerRadius = 30,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            slh.Children.Add(iconSketch);

            var iconFile = new ActionButton
            {
                Text = "\uf15b",
                FontSize = 25,
                WidthRequest = 55,
                HeightRequest = 55,
                RoundedCornerRadius = 30,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            slh.Children.Add(iconFile);

            // The preview grid starts as a square of MAX_IMG_VIEW_DIM on each side, and
            // resizeContainers later sets it to the scaled size of the loaded image.
            var grd = new Grid
            {
                WidthRequest = SurveyPage.MAX_IMG_VIEW_DIM,
                HeightRequest = SurveyPage.MAX_IMG_VIEW_DIM,
                HorizontalOptions = LayoutOptions.Center
            };

            // The star row and column fill the space. The fixed ROTATE_DIM column and row form a
            // bottom-right cell for the rotate button, which sits over the image because the image
            // spans both rows and both columns.
            grd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SurveyPage.ROTATE_DIM) });
            grd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(SurveyPage.ROTATE_DIM) });

            // Create image with full size
            Image img = new Image();
            img.HorizontalOptions = LayoutOptions.Fill;
            img.VerticalOptions = LayoutOptions.Fill;
            img.Aspect = Aspect.AspectFit;
            grd.Children.Add(img, 0, 0);
            Grid.SetColumnSpan(img, 2);
            Grid.SetRowSpan(img, 2);
            // A tap on the preview opens the full-screen photo browser, but only once an
            // attachment exists. The placeholder is not tappable in effect.
            img.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    if (string.IsNullOrEmpty(_photoPath)) return;
                    this.ShowPhotoBrowser();
                })
            });

            // Add rotate button
            RoundedCornerLabel rotateAction = new RoundedCornerLabel();
            rotateAction.IsVisible = _photoPath != null;
            rotateAction.Style = (Style)Application.Current.Resources["buttonIcon"];
            rotateAction.Text = RalsaVel.Controls.FontAwesomeUnicodeValues.sync_alt;
            rotateAction.VerticalOptions = new LayoutOptions { Alignment = LayoutAlignment.End };
            rotateAction.HorizontalOptions = new LayoutOptions { Alignment = LayoutAlignment.End };
            grd.Children.Add(rotateAction, 1, 1);

            // Define a helper function
            Action<int, int> resizeContainers = async (w, h) => {
                // The Scrolled handler is detached while the layout changes, so the scroll events
                // caused by resizing do not overwrite the saved offset.
                scrollAll.Scrolled -= scrollAll_Scrolled;
                // Both constants are integers, so this is integer division and a fractional ratio
                // is truncated. A ratio below 1 would become 0 and make the next divisions throw.
                var divisor = SurveyPage.MAX_IMG_DIM / SurveyPage.MAX_IMG_VIEW_DIM;
                grd.WidthRequest = w / divisor;
                grd.HeightRequest = h / divisor;
                img.WidthRequest = w / divisor;
                img.HeightRequest = h / divisor;
                await Task.Delay(100);
                await scrollAll.ScrollToAsync(0, _scrollY, false);
                scrollAll.Scrolled += scrollAll_Scrolled;
            };

            // Load image from file if we already have a path
            if (_photoPath != null)
            {
                // If reading or resizing an existing file fails, the preview falls back to the
                // placeholder and no error is shown.
                try
                {
                    var photoBytes = AppSingleton.Instance.FileToByteArray(_photoPath);
                    var compressedImg = AppSingleton.Instance.ResizeImage(photoBytes, SurveyPage.MAX_IMG_DIM);
                    resizeContainers(compressedImg.width, compressedImg.height);
                    img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                }
                catch (Exception)
                {
                    img.Source = "placeholder.png";
                }
            }
            else
            {
                img.Source = "placeholder.png";
            }

            // Rotate decodes the full-size file, turns it by 90 degrees and writes it back as JPEG
            // to the same path, so the change lands in the file that gets zipped. Each tap adds
            // another 90 degrees, and the preview is then rebuilt from the rewritten file.
            rotateAction.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => {
                    if (string.IsNullOrEmpty(_photoPath)) return;
                    string photoFullPath = AppSingleton.Instance.FixLibraryPathiOS(_photoPath);
                    var bitmap = SKBitmap.Decode(photoFullPath);
                    bitmap = SurveyPage.Rotate(bitmap, 90);

                    AppSingleton.Instance.SaveSKBitmapToPath(bitmap, SKEncodedImageFormat.Jpeg, photoFullPath);

                    var photoBytes = AppSingleton.Instance.FileToByteArray(_photoPath);
                    var compressedImg = AppSingleton.Instance.ResizeImage(photoBytes, SurveyPage.MAX_IMG_DIM);
                    resizeContainers(compressedImg.width, compressedImg.height);
                    img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                })
            });

            sl.Children.Add(grd);

            // The camera, sketch and file handlers all get the same resizeContainers, image and
            // rotate button, so each of them can replace the preview and reveal the rotate
            // control.
            iconCamera.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // The camera button is disabled while the camera is open so a second tap
                    // cannot start another capture on top of it. It is re-enabled after any
                    // outcome.
                    iconCamera.IsEnabled = false;
                    await this.TakePictureAsync(resizeContainers, img, rotateAction);
                    iconCamera.IsEnabled = true;
                })
            });

            iconSketch.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    await this.AddSketch(resizeContainers, img, rotateAction);
                })
            });

            iconFile.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    await this.LoadImageFile(resizeContainers, img, rotateAction);
                })
            });
        }

        /// <summary>
        /// Records the current offset for later restoring. It is detached while a restore is in
        /// progress, so the offset restored is the user's own.
        /// </summary>
        void scrollAll_Scrolled(object sender, ScrolledEventArgs e)
        {
            _scrollY = e.ScrollY;
        }

        /// <summary>
        /// Restores the user's scroll offset after the device turns, using the same detach, 100 ms
        /// wait, scroll and reattach steps as resizeContainers but without resizing anything.
        /// </summary>
        async void Current_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            scrollAll.Scrolled -= scrollAll_Scrolled;
            await Task.Delay(100);
            await scrollAll.ScrollToAsync(0, _scrollY, false);
            scrollAll.Scrolled += scrollAll_Scrolled;
        }

        /// <summary>
        /// Captures a photo into this request's folder under the name &lt;uuid&gt;.jpg. Cancelling
        /// returns without changes. A permission denial shows guidance that points to the File
        /// button. Any other exception is shown as an alert.
        /// </summary>
        async Task<Boolean> TakePictureAsync(Action<int, int> resizeContainers, Image img, VisualElement rotateAction)
        {
            try
            {
                var mediaPlugin = CrossMedia.Current;

                // The plugin stores the shot under the request's relative photo directory as
                // <uuid>.jpg, at JPEG quality 80 and medium size.
                var mediaOptions = new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    Directory = AppSingleton.Instance.GetRelativePhotoDirectory(_uuid),
                    Name = _uuid + ".jpg",
                    CompressionQuality = 80,
                    PhotoSize = PhotoSize.Medium,
                };

                var mediaFile = await mediaPlugin.TakePhotoAsync(mediaOptions);
                if (mediaFile != null)
                {
                    String path = mediaFile.Path;

                    // On Android the captured file is copied to <uuid>.jpg in the absolute request
                    // folder, replacing any earlier attachment, and the plugin's own file is
                    // deleted afterwards, so the folder that gets zipped holds the photo. On other
                    // platforms the plugin's path is used as it is.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        string absPath = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(_uuid), _uuid + ".jpg");
                        AppSingleton.Instance.DeleteFile(absPath);
                        AppSingleton.Instance.CopyFile(mediaFile.Path, absPath);
                        path = absPath;
                        AppSingleton.Instance.DeleteFile(mediaFile.Path);
                    }

                    var photoBytes = AppSingleton.Instance.FileToByteArray(path);
                    var compressedImg = AppSingleton.Instance.ResizeImage(photoBytes, SurveyPage.MAX_IMG_DIM);
                    resizeContainers(compressedImg.width, compressedImg.height);
                    img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                    // The attachment path and the rotate button change only after the preview has
                    // been built from the file.
                    _photoPath = path;
                    rotateAction.IsVisible = true;
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Plugin.Media.Abstractions.MediaPermissionException)
            {
                await DisplayAlert("Camera Permission Required", "Whoops! It looks like this app doesn't have permission to use your camera. Please go to Settings on your device and allow this app to use your camera. Otherwise, you can take a picture with the regular camera app, and use the File button to load it into the checklist.", "Ok");
            }
            catch (Exception)
            {
                await DisplayAlert("Whoops!", "Something went wrong. Please try again and please submit a ticket if this keeps happening!", "Ok");
            }

            // Returns true on every path, whether a photo was taken, the capture was cancelled or
            // an error was shown.
            return true;
        }

        /// <summary>
        /// Opens the sketch page modally, on top of the current attachment if there is one or on a
        /// blank canvas otherwise. This method returns once the page has been pushed. The
        /// SketchSaved handler runs later and writes the sketch bytes over &lt;uuid&gt;.jpg in the
        /// request folder, so a sketch replaces any earlier photo and then becomes the previewed
        /// attachment.
        /// </summary>
        async Task<Boolean> AddSketch(Action<int, int> resizeContainers, Image img, VisualElement rotateAction)
        {
            SketchPage page;
            if (_photoPath != null)
            {
                page = new SketchPage(_photoPath);
            }
            else
            {
                // The cast types the null argument as a string, which selects the constructor that
                // takes a string path.
                page = new SketchPage((string)null);
            }
            page.SketchSaved += async (s, a) =>
            {
                string path = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(_uuid), _uuid + ".jpg");
                AppSingleton.Instance.DeleteFile(path);
                AppSingleton.Instance.SaveBytesToPath(a.data, path);

                var photoBytes = AppSingleton.Instance.FileToByteArray(path);
                var compressedImg = AppSingleton.Instance.ResizeImage(photoBytes, SurveyPage.MAX_IMG_DIM);
                resizeContainers(compressedImg.width, compressedImg.height);
                img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                _photoPath = path;
                rotateAction.IsVisible = true;
            };
            await this.Navigation.PushModalAsync(page);
            return true;
        }

        /// <summary>
        /// Copies a picked image into the request folder as &lt;uuid&gt;.jpg and previews it from
        /// that copy. Any exception is shown as an alert.
        /// </summary>
        async Task<Boolean> LoadImageFile(Action<int, int> resizeContainers, Image img, VisualElement rotateAction)
        {
            try
            {
                // RotateImage asks the media plugin to apply the picked image's orientation before
                // handing it back.
                var mediaFile = await CrossMedia.Current.PickPhotoAsync(new Plugin.Media.Abstractions.PickMediaOptions
                {
                    RotateImage = true
                });
                if (mediaFile != null)
                {
                    AppSingleton.Instance.GetImageOrientation(mediaFile.Path);
                    string dirPath = AppSingleton.Instance.GetAbsolutePhotoDirectory(_uuid);
                    String photoFileName = _uuid + ".jpg";
                    string absoluteFilePath = Path.Combine(dirPath, photoFileName);
                    // Any earlier attachment under the same name is deleted before copying. As a
                    // result camera, sketch and file each replace the single attachment rather
                    // than adding another one.
                    AppSingleton.Instance.DeleteFile(absoluteFilePath);
                    AppSingleton.Instance.CopyFile(mediaFile.Path, absoluteFilePath);
                    var photoBytes = AppSingleton.Instance.FileToByteArray(absoluteFilePath);
                    var compressedImg = AppSingleton.Instance.ResizeImage(photoBytes, SurveyPage.MAX_IMG_DIM);
                    resizeContainers(compressedImg.width, compressedImg.height);
                    img.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                    // _photoPath is the copy in the request folder, so later rotate and sketch
                    // actions change the file that is zipped.
                    _photoPath = absoluteFilePath;
                    rotateAction.IsVisible = true;
                }

            }
            catch (Exception)
            {
                await DisplayAlert("Whoops!", "Something went wrong. Please try again and please submit a ticket if this keeps happening!", "Ok");
            }

            return true;
        }

        /// <summary>
        /// Shows the single attachment full screen. Action index 0 shares the file through the
        /// platform share sheet, and every other index is ignored.
        /// </summary>
        private void ShowPhotoBrowser()
        {
            if (string.IsNullOrEmpty(_photoPath)) return;

            new PhotoBrowser
            {
                Photos = new List<Photo>
                {
                    new Photo
                    {
                        Path = AppSingleton.Instance.FixLibraryPathiOS(_photoPath),
                        Title = "Support Attachment"
                    }
                },
                ActionButtonPressed = (index) =>
                {
                    if (index == 0)
                    {
                        AppSingleton.Instance.ShareImage(AppSingleton.Instance.FixLibraryPathiOS(_photoPath));
                    }
                }
            }.Show();
        }

        /// <summary>
        /// Submit first asks Android for file-write permission. It then checks all five required
        /// answers, so one alert covers every missing field, and builds the record. The steps must
        /// stay in this order: the JSON and the database copy have to be in the request folder
        /// before it is compressed, and zip_path has to be set before the insert so the stored row
        /// carries it.
        /// </summary>
        private async void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                await AppSingleton.Instance.RequestFileWritePermissions();
            }

            bool isError = false;
            // A picker answer counts as missing when nothing is selected or when the selection is
            // blank. Phone number is not checked, so it is optional.
            if (pickerIssue.SelectedItem == null || String.IsNullOrWhiteSpace((String)pickerIssue.SelectedItem))
            {
                isError = true;
            }

            if (pickerUrgency.SelectedItem == null || String.IsNullOrWhiteSpace((String)pickerUrgency.SelectedItem))
            {
                isError = true;
            }

            if (pickerContactPreference.SelectedItem == null || String.IsNullOrWhiteSpace((String)pickerContactPreference.SelectedItem))
            {
                isError = true;
            }

            if (String.IsNullOrWhiteSpace(txtEmail.Text))
            {
                isError = true;
            }

            if (String.IsNullOrWhiteSpace(txtQuestion.Text))
            {
                isError = true;
            }

            if (isError)
            {
                await DisplayAlert("Whoops!", "You must answer all the required questions. They are marked with a red asterisk.", "Ok");
                return;
            }

            AppDeviceInfo deviceInfo = AppSingleton.Instance.GetDeviceInfo();
            // The last known position may be null, for example if no fix was ever taken. In that
            // case end_lat and end_lon stay null instead of causing the submit to fail.
            Position loc = LocationService.LastKnownPosition;

            support_email obj = new support_email()
            {
                uuid = _uuid,
                survey_po_id = _surveyPO?.id,

                start_datetime = _formOpenedOn,
                end_datetime = DateTimeUtil.GetMillisSinceEpoch(),
                end_lat = loc != null ? (decimal?)loc.Latitude : null,
                end_lon = loc != null ? (decimal?)loc.Longitude : null,
            };

            // Each optional device detail is in its own try block, so if one lookup throws, only
            // those fields stay unset and the submission still goes ahead. Within the device
            // block, an exception partway through leaves the later fields unset.
            try
            {
                obj.app_version = CrossDeviceInfo.Current.AppVersion;
            }
            catch (Exception)
            {
            }

            try
            {
                obj.time_zone = AppSingleton.Instance.GetTimeZone();
            }
            catch (Exception)
            {
            }

            try
            {
                obj.battery_level = deviceInfo.BatteryLevel;
                obj.battery_state = deviceInfo.BatteryState;
                obj.power_source = deviceInfo.PowerSource;
                obj.model = deviceInfo.Model;
                obj.manufacturer = deviceInfo.Manufacturer;
                obj.device_name = deviceInfo.Name;
                obj.device_version = deviceInfo.Version;
                obj.device_version_number = deviceInfo.VersionNumber;
                obj.idiom = deviceInfo.Idiom;
            }
            catch (Exception)
            {
            }

            obj.issue = (String)pickerIssue.SelectedItem;
            obj.urgency = (String)pickerUrgency.SelectedItem;
            obj.email = txtEmail.Text;
            obj.phone_number = txtPhoneNumber.Text;
            obj.contact_preference = (String)pickerContactPreference.SelectedItem;
            obj.question = txtQuestion.Text;

            // platform is set only for iOS and Android, and stays unset on any other runtime.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    obj.platform = "iOS";
                    break;
                case Device.Android:
                    obj.platform = "Android";
                    break;
            }

            // The JSON is written into the request folder beside the image, so both end up in the
            // same zip.
            string json = JsonConvert.SerializeObject(obj);
            string dir = AppSingleton.Instance.GetAbsolutePhotoDirectory(obj.uuid);
            string absolutePath = Path.Combine(dir, obj.uuid + ".json");
            AppSingleton.Instance.WriteJsonFile(json, absolutePath);

            // The database copy is placed in the folder before compression, so the zip includes
            // it.
            AppSingleton.Instance.CopyDBToFolder(dir);
            // The zip is named <uuid>.zip and written to the directory that
            // GetAbsolutePhotoDirectory returns for an empty id. The same path is recorded in
            // zip_path on the next line.
            AppSingleton.Instance.CompressFolder(AppSingleton.Instance.GetAbsolutePhotoDirectory(obj.uuid), Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(""), obj.uuid + ".zip"));
            obj.zip_path = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(""), obj.uuid + ".zip");

            // The record is saved to SQLite before uploads are started. After that, the user gets
            // a toast and the page is popped.
            AppSingleton.Instance.SQLiteDB.conn.InsertSafe(obj);
            UploadService.StartUploads();

            AppSingleton.Instance.ShowToast("Support email sent! You will receive a confirmation email shortly.", IAppSingleton.MyToastLength.SHORT);
            await this.Navigation.PopAsync();
        }
    }
}
