using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;
using RalsaVel.Models;
using RalsaVel.Service;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    /// <summary>
    /// Changes one answer of an uploaded checklist: its text, its choice (from the question's
    /// choices) or its photo, and its position when the survey allows location modifications. Save
    /// sends the change to the server, raises OnAnswerUpdated with what changed and closes the
    /// modal page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeAnswerPage : ContentPage
    {
        public event AnswerUpdatedEventHandler OnAnswerUpdated;

        private MiniSurvey _mini_survey;
        private MiniSurveyAnswer _answer;
        private bool _didInit = false;

        /// <summary>
        /// The resized new photo and its EXIF orientation; null until a photo is taken.
        /// </summary>
        private byte[] _photo_data;
        private int? _photo_orientation;

        /// <summary>
        /// The new position; null until one is picked on the map.
        /// </summary>
        private decimal? _new_lat;
        private decimal? _new_lon;

        public ChangeAnswerPage(MiniSurvey mini_survey, MiniSurveyAnswer answer)
        {
            InitializeComponent();

            _mini_survey = mini_survey;
            _answer = answer;

            lblQuestion.Text = answer.question_text;

            if (answer.is_photo_question)
            {
                imgPhoto.Source = answer.image_source;
                imgPhoto.IsVisible = true;
                btnTakePhoto.IsVisible = true;
            }
            else if (answer.is_choice)
            {
                // Saving waits for the choices, which OnAppearing downloads.
                btnSave.IsEnabled = false;
            }
            else
            {
                txtAnswer.Text = answer.answer_string;
                txtAnswer.IsVisible = true;
            }

            if (mini_survey.allow_location_modifications)
            {
                lblLocation.IsVisible = true;
                btnChangeLocation.IsVisible = true;
                ShowLocation();
            }
        }

        /// <summary>
        /// Appearing fires again when the map page closes, so the choices load only once.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!_didInit && !_answer.is_photo_question && _answer.is_choice)
            {
                _didInit = true;
                LoadChoices();
            }
        }

        /// <summary>
        /// Fills the picker with the question's choices, selecting the current answer; a question
        /// without choices is answered with text instead.
        /// </summary>
        private async void LoadChoices()
        {
            aiLoading.IsRunning = true;
            aiLoading.IsVisible = true;

            try
            {
                MiniSurveyQuestion question = await DownloadService.GetInstance().GetMiniSurveyQuestion(_answer.survey_question_id);
                aiLoading.IsRunning = false;
                aiLoading.IsVisible = false;

                List<string> choices = (question.survey_question_choice ?? new List<MiniSurveyQuestionChoice>()).Select(c => c.text).ToList();
                if (choices.Count > 0)
                {
                    pickerAnswer.ItemsSource = choices;
                    pickerAnswer.SelectedItem = choices.FirstOrDefault(c => c == _answer.answer_string);
                    pickerAnswer.IsVisible = true;
                }
                else
                {
                    txtAnswer.Text = _answer.answer_string;
                    txtAnswer.IsVisible = true;
                }
                btnSave.IsEnabled = true;
            }
            catch (Exception)
            {
                aiLoading.IsRunning = false;
                aiLoading.IsVisible = false;

                if (await DisplayAlert("Whoops!", "There was an issue getting this question's choices. It may be an internet connection issue. Do you want to try again?", "Try Again", "Nevermind"))
                {
                    LoadChoices();
                }
                else
                {
                    await Navigation.PopModalAsync();
                }
            }
        }

        /// <summary>
        /// Shows the new position if one was picked, else the answer's adjusted or original one.
        /// </summary>
        private void ShowLocation()
        {
            decimal? lat = _new_lat ?? _answer.adjusted_lat ?? _answer.lat;
            decimal? lon = _new_lon ?? _answer.adjusted_lon ?? _answer.lon;
            lblLocation.Text = (lat == null || lon == null) ? "Location: none" : "Location: " + lat + ", " + lon;
        }

        /// <summary>
        /// Takes the new photo the way NewAssetPage and SupportPage do (on Android the capture is
        /// moved into the visit's photo folder), keeps its orientation and a copy resized to
        /// SurveyPage.MAX_IMG_DIM, and deletes the file, which is only sent as base64.
        /// </summary>
        private async void btnTakePhoto_Clicked(object sender, EventArgs e)
        {
            try
            {
                string dir = _mini_survey.ralsavel_visit_survey_uuid.ToString();
                string name = _answer.uuid.ToString() + ".jpg";

                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = AppSingleton.Instance.GetRelativePhotoDirectory(dir),
                    Name = name,
                    CompressionQuality = 100,
                    PhotoSize = PhotoSize.Full,
                });

                if (file != null)
                {
                    string photoPath = file.Path;
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        string absPath = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(dir), name);
                        AppSingleton.Instance.DeleteFile(absPath);
                        AppSingleton.Instance.CopyFile(file.Path, absPath);
                        photoPath = absPath;
                        AppSingleton.Instance.DeleteFile(file.Path);
                    }

                    _photo_orientation = AppSingleton.Instance.GetImageOrientation(photoPath);
                    ResizeImageResult compressedImg = AppSingleton.Instance.ResizeImage(AppSingleton.Instance.FileToByteArray(photoPath), SurveyPage.MAX_IMG_DIM);
                    AppSingleton.Instance.DeleteFile(photoPath);

                    _photo_data = compressedImg.data;
                    imgPhoto.Source = ImageSource.FromStream(() => new MemoryStream(compressedImg.data));
                }
            }
            catch (TaskCanceledException) { }
            catch (MediaPermissionException)
            {
                await DisplayAlert("Camera Permission Required", "Whoops! It looks like this app doesn't have permission to use your camera. Please go to Settings on your device and allow this app to use your camera.", "Ok");
            }
        }

        /// <summary>
        /// Opens the map at the answer's position (or the last known one when the answer has none).
        /// </summary>
        private async void btnChangeLocation_Clicked(object sender, EventArgs e)
        {
            decimal? lat = _new_lat ?? _answer.adjusted_lat ?? _answer.lat;
            decimal? lon = _new_lon ?? _answer.adjusted_lon ?? _answer.lon;
            if (lat == null || lon == null)
            {
                var l = LocationService.LastKnownPosition;
                if (l == null)
                {
                    await DisplayAlert("Whoops!", "Your location is not known yet. Please try again in a moment.", "Ok");
                    return;
                }
                lat = (decimal)l.Latitude;
                lon = (decimal)l.Longitude;
            }

            MapPointPage mapPointPage = new MapPointPage(new Xamarin.Forms.Maps.Position((double)lat, (double)lon));
            mapPointPage.MapPointMoved += (s, a) =>
            {
                _new_lat = (decimal)a.NewPosition.Latitude;
                _new_lon = (decimal)a.NewPosition.Longitude;
                ShowLocation();
            };
            await Navigation.PushModalAsync(mapPointPage);
        }

        /// <summary>
        /// Sends what changed with the matching call (answer, position, or both); nothing changed
        /// just closes the page. A refused or failed call keeps the page open.
        /// </summary>
        private async void btnSave_Clicked(object sender, EventArgs e)
        {
            string answerString = null;
            string base64Image = null;
            bool answerUpdated;

            if (_answer.is_photo_question)
            {
                answerUpdated = _photo_data != null;
                if (answerUpdated)
                {
                    base64Image = Convert.ToBase64String(_photo_data);
                }
            }
            else
            {
                answerString = pickerAnswer.IsVisible ? ((string)pickerAnswer.SelectedItem ?? _answer.answer_string) : (txtAnswer.Text ?? "");
                answerUpdated = answerString != (_answer.answer_string ?? "");
            }

            bool locationUpdated = _new_lat != null && _new_lon != null;

            if (!answerUpdated && !locationUpdated)
            {
                await Navigation.PopModalAsync();
                return;
            }

            btnSave.IsEnabled = false;

            bool sent;
            if (answerUpdated && locationUpdated)
            {
                sent = await UploadService.AdjustVisitSurveyAnswerAndCoordinates(_answer.uuid, _new_lat.Value, _new_lon.Value, answerString, base64Image, _photo_orientation, Device.RuntimePlatform);
            }
            else if (answerUpdated)
            {
                sent = await UploadService.AdjustAnswer(_answer.uuid, answerString, base64Image, _photo_orientation, Device.RuntimePlatform);
            }
            else
            {
                sent = await UploadService.AdjustCoordinatesForAnswer(_answer.uuid, _new_lat.Value, _new_lon.Value);
            }

            if (!sent)
            {
                btnSave.IsEnabled = true;
                await DisplayAlert("Whoops!", "The change could not be saved. Please check your internet connection and try again.", "Ok");
                return;
            }

            OnAnswerUpdated?.Invoke(this, new AnswerUpdatedEventArgs
            {
                Uuid = _answer.uuid,
                AnswerUpdated = answerUpdated,
                LocationUpdated = locationUpdated,
                AnswerString = answerString,
                Base64Image = base64Image,
                Lat = _new_lat,
                Lon = _new_lon,
            });

            await Navigation.PopModalAsync();
        }

        private async void btnCancel_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
