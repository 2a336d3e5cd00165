using Newtonsoft.Json;
using Plugin.DeviceInfo;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    /// <summary>
    /// The checklist screen: one visit's questions in seq_num order, one at a time. BeginSurvey has
    /// already written an answer row per question; each answer is saved to it as it is given.
    /// Finish checks the required questions, writes the visit's JSON and zip, starts the upload
    /// and goes back to the site list.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SurveyPage : ContentPage
    {
        public const int MAX_IMG_DIM = 800;
        public const int MAX_IMG_VIEW_DIM = 400;
        public const int ROTATE_DIM = 60;

        private ralsavel_visit_survey _visit_survey;
        private survey _survey;

        /// <summary>
        /// The questions in seq_num order, with their choices filled in, and each one's answer at
        /// the same index.
        /// </summary>
        private List<survey_question> _questions;
        private List<ralsavel_visit_survey_answer> _answers;

        /// <summary>
        /// The index of the question on the screen.
        /// </summary>
        private int _index;

        /// <summary>
        /// Set while ShowQuestion fills the inputs, so their change events do not count as answers.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// The menu is the flyout's business (pause, cancel, call, email); the flyout holds its own
        /// copy, so this page does not keep it.
        /// </summary>
        public SurveyPage(SurveyMenuItemPage menu, ralsavel_visit_survey visit_survey, survey survey, survey_po survey_po)
        {
            InitializeComponent();

            _visit_survey = visit_survey;
            _survey = survey;
            Title = survey?.name;
            imgPicture.HeightRequest = MAX_IMG_VIEW_DIM;
            timeAnswer.PropertyChanged += timeAnswer_PropertyChanged;

            // A paused checklist that is opened again is running again, so it leaves the paused
            // list and App reopens it on the next start.
            if (_visit_survey.is_paused)
            {
                _visit_survey.is_paused = false;
                AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(_visit_survey);
            }

            LoadQuestions();

            // Resumes at the question answered last; a new checklist starts at the first.
            var lastAnswered = _answers.Where(c => c.answered_on != null).OrderByDescending(c => c.answered_on).FirstOrDefault();
            ShowQuestion(lastAnswered == null ? 0 : _answers.IndexOf(lastAnswered));
        }

        public static SKBitmap Rotate(SKBitmap bmp, int degrees)
        {
            return SketchPage.Rotate(bmp, degrees);
        }

        /// <summary>
        /// Reads the survey's questions, their choices and this visit's answers. A question with no
        /// answer row (added to the survey by a sync after the visit began) gets an empty one.
        /// </summary>
        private void LoadQuestions()
        {
            long surveyId = _visit_survey.survey_id;
            string visitUuid = _visit_survey.uuid;
            List<ralsavel_visit_survey_answer> answers = null;
            lock (SQLiteRepository.DbLockObject)
            {
                _questions = AppSingleton.Instance.SQLiteDB.conn.Table<survey_question>().Where(c => c.survey_id == surveyId).OrderBy(c => c.seq_num).ToList();
                foreach (survey_question q in _questions)
                {
                    long questionId = q.id.Value;
                    q.survey_question_choice = AppSingleton.Instance.SQLiteDB.conn.Table<survey_question_choice>().Where(c => c.survey_question_id == questionId).OrderBy(c => c.id).ToList();
                }
                answers = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey_answer>().Where(c => c.ralsavel_visit_survey_uuid == visitUuid).ToList();
            }

            _answers = new List<ralsavel_visit_survey_answer>();
            foreach (survey_question q in _questions)
            {
                ralsavel_visit_survey_answer answer = answers.FirstOrDefault(c => c.survey_question_id == q.id);
                if (answer == null)
                {
                    answer = new ralsavel_visit_survey_answer
                    {
                        uuid = Guid.NewGuid().ToString(),
                        ralsavel_visit_survey_uuid = visitUuid,
                        survey_question_id = q.id.Value,
                        seq_num = q.seq_num,
                        question_text = q.text,
                        answer_string = ""
                    };
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(answer);
                }
                _answers.Add(answer);
            }
        }

        #region Question kinds

        /// <summary>
        /// A question whose type is "signature" (in any case, trimmed) is answered by signing.
        /// </summary>
        private static bool IsSignature(survey_question q)
        {
            return string.Equals(q.type?.Trim(), "signature", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Photo and signature questions are answered with a picture in photo_path.
        /// </summary>
        private static bool IsPicture(survey_question q)
        {
            return q.take_picture_question || IsSignature(q);
        }

        private static bool IsDate(survey_question q)
        {
            return q.format == "DateOnly" || q.format == "DateTime";
        }

        /// <summary>
        /// required is stored as a string: "Y" means required.
        /// </summary>
        private static bool IsRequired(survey_question q)
        {
            return q.required == "Y";
        }

        private static bool IsAnswered(survey_question q, ralsavel_visit_survey_answer answer)
        {
            if (IsPicture(q))
            {
                return !string.IsNullOrEmpty(answer.photo_path);
            }
            return !string.IsNullOrWhiteSpace(answer.answer_string);
        }

        #endregion

        #region Showing a question

        /// <summary>
        /// Shows the question at the index with the input for its kind, filled from its answer. A
        /// date question without an answer takes the date it shows, as the new asset form does.
        /// </summary>
        private void ShowQuestion(int index)
        {
            _loading = true;
            _index = index;

            txtAnswer.IsVisible = false;
            pickerAnswer.IsVisible = false;
            dateAnswer.IsVisible = false;
            timeAnswer.IsVisible = false;
            layoutPicture.IsVisible = false;

            if (_questions.Count == 0)
            {
                lblProgress.Text = "This checklist has no questions.";
                lblQuestion.Text = "";
                lblRequired.IsVisible = false;
                btnPrevious.IsVisible = false;
                btnNext.IsVisible = false;
                btnFinish.IsVisible = true;
                _loading = false;
                return;
            }

            survey_question q = _questions[index];
            ralsavel_visit_survey_answer answer = _answers[index];
            bool takeShownDate = false;

            lblProgress.Text = string.Format("Question {0} of {1}", index + 1, _questions.Count);
            lblQuestion.Text = q.text;

            if (IsPicture(q))
            {
                ShowPicture(q, answer);
                layoutPicture.IsVisible = true;
            }
            else if (q.survey_question_choice.Any())
            {
                List<string> choices = q.survey_question_choice.Select(c => c.text).ToList();
                pickerAnswer.ItemsSource = choices;
                pickerAnswer.SelectedIndex = choices.IndexOf(answer.answer_string);
                pickerAnswer.IsVisible = true;
            }
            else if (IsDate(q))
            {
                DateTime value;
                takeShownDate = !DateTime.TryParse(answer.answer_string, out value);
                if (takeShownDate)
                {
                    value = q.format == "DateOnly" ? DateTime.Today : DateTime.Now;
                }
                dateAnswer.Date = value.Date;
                timeAnswer.Time = new TimeSpan(value.Hour, value.Minute, 0);
                dateAnswer.IsVisible = true;
                timeAnswer.IsVisible = q.format == "DateTime";
            }
            else
            {
                // Only the keyboard is numeric; the text is stored as typed.
                txtAnswer.Keyboard = string.IsNullOrEmpty(q.decimals) ? Keyboard.Default : Keyboard.Numeric;
                txtAnswer.Text = answer.answer_string;
                txtAnswer.IsVisible = true;
            }

            btnPrevious.IsVisible = index > 0;
            btnNext.IsVisible = index < _questions.Count - 1;
            btnFinish.IsVisible = !btnNext.IsVisible;
            _loading = false;

            if (takeShownDate)
            {
                SaveDate();
            }
            lblRequired.IsVisible = IsRequired(q) && !IsAnswered(q, answer);
        }

        /// <summary>
        /// The picture part of a photo or signature question: its state, a preview and the buttons
        /// that apply. The position can be corrected only when the survey allows it.
        /// </summary>
        private void ShowPicture(survey_question q, ralsavel_visit_survey_answer answer)
        {
            bool signature = IsSignature(q);
            bool hasPicture = !string.IsNullOrEmpty(answer.photo_path);

            if (signature)
            {
                lblPicture.Text = hasPicture ? "Signed." : "Not signed yet.";
            }
            else if (!hasPicture)
            {
                lblPicture.Text = "No photo taken yet.";
            }
            else
            {
                decimal? lat = answer.adjusted_lat ?? answer.lat;
                decimal? lon = answer.adjusted_lon ?? answer.lon;
                lblPicture.Text = lat == null || lon == null ? "Photo taken." : string.Format("Photo taken at {0:0.######}, {1:0.######}.", lat, lon);
            }

            imgPicture.Source = hasPicture ? ImageSource.FromFile(answer.photo_path) : null;
            imgPicture.IsVisible = hasPicture;
            btnTakePhoto.IsVisible = !signature;
            btnSign.IsVisible = signature;
            btnSketch.IsVisible = hasPicture && !signature;
            btnSetLocation.IsVisible = hasPicture && !signature && _survey.allow_location_modifications;
        }

        #endregion

        #region Saving answers

        /// <summary>
        /// Stamps the answer with the time, the last known position and the compass heading.
        /// </summary>
        private void Stamp(ralsavel_visit_survey_answer answer)
        {
            Position pos = LocationService.LastKnownPosition;
            answer.answered_on = DateTimeUtil.GetMillisSinceEpoch();
            answer.lat = pos == null ? (decimal?)null : (decimal)pos.Latitude;
            answer.lon = pos == null ? (decimal?)null : (decimal)pos.Longitude;
            answer.accuracy = pos == null ? (double?)null : pos.Accuracy;
            answer.loc_last_upd_on = LocationService.LastKnownPositionUpdatedOn;
            answer.heading_magnetic_north = CompassService.LastKnownHeading;
            answer.heading_last_upd_on = CompassService.LastKnownHeadingUpdatedOn;
        }

        private void Save(ralsavel_visit_survey_answer answer)
        {
            AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(answer);
            if (_questions.Count > 0 && _answers[_index] == answer)
            {
                lblRequired.IsVisible = IsRequired(_questions[_index]) && !IsAnswered(_questions[_index], answer);
            }
        }

        private void SaveAnswer(string value)
        {
            ralsavel_visit_survey_answer answer = _answers[_index];
            answer.answer_string = value;
            Stamp(answer);
            Save(answer);
        }

        private void SaveDate()
        {
            DateTime value = dateAnswer.Date;
            if (_questions[_index].format == "DateTime")
            {
                value = value.Add(timeAnswer.Time);
            }
            SaveAnswer(value.ToString());
        }

        /// <summary>
        /// Stores the JPEG as the answer's &lt;answer uuid&gt;.jpg in the visit's folder, resized to
        /// MAX_IMG_DIM unless the question or the survey asks for high resolution photos.
        /// </summary>
        private string SavePicture(survey_question q, ralsavel_visit_survey_answer answer, byte[] jpeg)
        {
            if (!q.high_res_photo && !_survey.high_res_photos)
            {
                jpeg = AppSingleton.Instance.ResizeImage(jpeg, MAX_IMG_DIM).data;
            }
            string path = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(_visit_survey.uuid), answer.uuid + ".jpg");
            AppSingleton.Instance.DeleteFile(path);
            AppSingleton.Instance.SaveBytesToPath(jpeg, path);
            answer.photo_path = path;
            return path;
        }

        void txtAnswer_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            SaveAnswer(e.NewTextValue ?? "");
        }

        void pickerAnswer_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loading || pickerAnswer.SelectedIndex < 0)
            {
                return;
            }
            SaveAnswer((string)pickerAnswer.SelectedItem);
        }

        void dateAnswer_DateSelected(object sender, DateChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            SaveDate();
        }

        /// <summary>
        /// TimePicker raises no selection event, so time changes are caught through PropertyChanged.
        /// </summary>
        void timeAnswer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_loading || e.PropertyName != TimePicker.TimeProperty.PropertyName)
            {
                return;
            }
            SaveDate();
        }

        #endregion

        #region Pictures

        /// <summary>
        /// The camera opens only once the user confirms the position on the map; answering No
        /// closes the map and nothing happens.
        /// </summary>
        async void btnTakePhoto_Clicked(object sender, EventArgs e)
        {
            survey_question q = _questions[_index];
            ralsavel_visit_survey_answer answer = _answers[_index];

            VerifyLocationPage verifyPage = new VerifyLocationPage();
            verifyPage.LocationVerified += async (s, a) => await TakePhotoAsync(q, answer);
            await Navigation.PushModalAsync(verifyPage);
        }

        /// <summary>
        /// Takes the photo, stores it for the answer and stamps the answer with where it was taken.
        /// A new photo drops the earlier photo's corrected position.
        /// </summary>
        private async Task TakePhotoAsync(survey_question q, ralsavel_visit_survey_answer answer)
        {
            try
            {
                MediaFile file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = AppSingleton.Instance.GetRelativePhotoDirectory(_visit_survey.uuid),
                    Name = answer.uuid + ".jpg",
                    CompressionQuality = 100,
                    PhotoSize = PhotoSize.Full,
                });

                if (file == null)
                {
                    return;
                }

                // The orientation is read from the camera's file, as resizing drops it from the
                // stored one; the answer carries it.
                answer.photo_orientation = AppSingleton.Instance.GetImageOrientation(file.Path);
                string path = SavePicture(q, answer, AppSingleton.Instance.FileToByteArray(file.Path));
                if (file.Path != path)
                {
                    AppSingleton.Instance.DeleteFile(file.Path);
                }

                answer.adjusted_lat = null;
                answer.adjusted_lon = null;
                answer.adjusted_heading_magnetic_north = null;
                answer.adjusted_on = null;
                answer.adjusted_by = null;
                Stamp(answer);
                Save(answer);
                ShowQuestion(_index);
            }
            catch (TaskCanceledException) { }
            catch (MediaPermissionException)
            {
                await DisplayAlert("Camera Permission Required", "Whoops! It looks like this app doesn't have permission to use your camera. Please go to Settings on your device and allow this app to use your camera.", "Ok");
            }
        }

        /// <summary>
        /// The saved sketch replaces the photo. SketchPage turns the picture upright by the
        /// orientation written in the file; a resized photo has none there, so its orientation
        /// stays on the answer.
        /// </summary>
        async void btnSketch_Clicked(object sender, EventArgs e)
        {
            survey_question q = _questions[_index];
            ralsavel_visit_survey_answer answer = _answers[_index];
            int turned = AppSingleton.Instance.GetImageOrientation(answer.photo_path);

            SketchPage sketchPage = new SketchPage(answer.photo_path);
            sketchPage.SketchSaved += (s, a) =>
            {
                if (a.data == null || a.data.Length == 0)
                {
                    return;
                }
                SavePicture(q, answer, a.data);
                if (turned != 0)
                {
                    answer.photo_orientation = 0;
                }
                answer.answered_on = DateTimeUtil.GetMillisSinceEpoch();
                Save(answer);
                ShowQuestion(_index);
            };
            await Navigation.PushModalAsync(sketchPage);
        }

        /// <summary>
        /// The saved signature is stored like a photo, stamped with where it was signed.
        /// </summary>
        async void btnSign_Clicked(object sender, EventArgs e)
        {
            survey_question q = _questions[_index];
            ralsavel_visit_survey_answer answer = _answers[_index];

            SignaturePage signaturePage = new SignaturePage(answer.photo_path);
            signaturePage.SketchSaved += (s, a) =>
            {
                if (a.data == null || a.data.Length == 0)
                {
                    return;
                }
                SavePicture(q, answer, a.data);
                answer.photo_orientation = 0;
                Stamp(answer);
                Save(answer);
                ShowQuestion(_index);
            };
            await Navigation.PushModalAsync(signaturePage);
        }

        /// <summary>
        /// Moves the point where the photo was taken; the recorded position stays and the new one
        /// goes in adjusted_lat/adjusted_lon. The map starts at the photo's position, or the
        /// current one.
        /// </summary>
        async void btnSetLocation_Clicked(object sender, EventArgs e)
        {
            ralsavel_visit_survey_answer answer = _answers[_index];
            decimal? lat = answer.adjusted_lat ?? answer.lat;
            decimal? lon = answer.adjusted_lon ?? answer.lon;
            Position pos = LocationService.LastKnownPosition;

            if ((lat == null || lon == null) && pos == null)
            {
                await DisplayAlert("Accurate location needed!", "It may take the GPS a sec to update your location. Please wait and try again shortly.", "Ok");
                return;
            }

            var start = lat != null && lon != null
                ? new Xamarin.Forms.Maps.Position((double)lat, (double)lon)
                : new Xamarin.Forms.Maps.Position(pos.Latitude, pos.Longitude);

            MapPointPage mapPage = new MapPointPage(start);
            mapPage.MapPointMoved += (s, a) =>
            {
                answer.adjusted_lat = (decimal)a.NewPosition.Latitude;
                answer.adjusted_lon = (decimal)a.NewPosition.Longitude;
                answer.adjusted_on = DateTimeUtil.GetMillisSinceEpoch();
                answer.adjusted_by = AppSingleton.Instance.SQLiteDB.GetUser().email;
                Save(answer);
                ShowQuestion(_index);
            };
            await Navigation.PushModalAsync(mapPage);
        }

        #endregion

        #region Moving between questions

        /// <summary>
        /// The jump target the question's answer names: the chosen choice's jump_to, then
        /// jump_to_yes/jump_to_no for a Yes/No answer, then the question's jump_to. An unanswered
        /// question names none.
        /// </summary>
        private string JumpTarget(int index)
        {
            survey_question q = _questions[index];
            ralsavel_visit_survey_answer answer = _answers[index];
            if (!IsAnswered(q, answer))
            {
                return null;
            }

            survey_question_choice choice = q.survey_question_choice.FirstOrDefault(c => c.text == answer.answer_string);
            if (choice != null && !string.IsNullOrWhiteSpace(choice.jump_to))
            {
                return choice.jump_to;
            }
            if (string.Equals(answer.answer_string?.Trim(), "Yes", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(q.jump_to_yes))
            {
                return q.jump_to_yes;
            }
            if (string.Equals(answer.answer_string?.Trim(), "No", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(q.jump_to_no))
            {
                return q.jump_to_no;
            }
            return q.jump_to;
        }

        /// <summary>
        /// A jump target names a question by its name, else by its seq_num; -1 when none matches.
        /// </summary>
        private int FindQuestion(string target)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return -1;
            }
            target = target.Trim();
            int index = _questions.FindIndex(c => c.name != null && c.name.Trim() == target);
            int seqNum;
            if (index < 0 && int.TryParse(target, out seqNum))
            {
                index = _questions.FindIndex(c => c.seq_num == seqNum);
            }
            return index;
        }

        /// <summary>
        /// The question after the one at the index: its jump target when that lies ahead, else the
        /// next one. Only forward jumps are taken, so a walk through the checklist always ends.
        /// </summary>
        private int NextIndex(int index)
        {
            int target = FindQuestion(JumpTarget(index));
            return target > index ? target : index + 1;
        }

        /// <summary>
        /// The first required question left unanswered on the way through the checklist; the
        /// questions a jump skips do not count. -1 when there is none.
        /// </summary>
        private int FirstRequiredUnanswered()
        {
            for (int i = 0; i < _questions.Count; i = NextIndex(i))
            {
                if (IsRequired(_questions[i]) && !IsAnswered(_questions[i], _answers[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A question reached by a jump records the answer it jumped from; one reached in order
        /// records none.
        /// </summary>
        void btnNext_Clicked(object sender, EventArgs e)
        {
            int next = NextIndex(_index);
            ralsavel_visit_survey_answer target = _answers[next];
            string jumpedFrom = next == _index + 1 ? null : _answers[_index].uuid;
            if (target.jumped_from_answer_uuid != jumpedFrom)
            {
                target.jumped_from_answer_uuid = jumpedFrom;
                AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(target);
            }
            ShowQuestion(next);
        }

        /// <summary>
        /// Goes back the way the user came: to the question jumped from, else the one before.
        /// </summary>
        void btnPrevious_Clicked(object sender, EventArgs e)
        {
            string jumpedFrom = _answers[_index].jumped_from_answer_uuid;
            int previous = _answers.FindIndex(c => c.uuid == jumpedFrom);
            ShowQuestion(previous >= 0 && previous < _index ? previous : _index - 1);
        }

        #endregion

        #region Finishing

        /// <summary>
        /// Refuses while a required question is unanswered and then shows it. Otherwise finishes
        /// the visit and goes back to the site list; setting the main page also clears App's
        /// SurveyInProgress and stops the compass.
        /// </summary>
        async void btnFinish_Clicked(object sender, EventArgs e)
        {
            int missing = FirstRequiredUnanswered();
            if (missing >= 0)
            {
                await DisplayAlert("Whoops!", "You must answer all the required questions. They are marked with a red asterisk.", "Ok");
                ShowQuestion(missing);
                return;
            }

            btnFinish.IsEnabled = false;
            try
            {
                await FinishSurveyAsync();
            }
            catch (Exception ex)
            {
                await IAppSingleton.CreateLog("SurveyPage.Finish", ex.ToString(), ex.StackTrace);
                await DisplayAlert("Whoops!", "Something went wrong. Please try again and please submit a ticket if this keeps happening!", "Ok");
                btnFinish.IsEnabled = true;
                return;
            }

            App.Instance.SetMainPage(new NavigationPage(new MainFlyoutPage(new POMenuItemPage(), new POsPage(), "Vantage Point - Site List", "slideout.png")));
        }

        /// <summary>
        /// Sets the end time and position, writes the serialized_survey JSON into the visit's
        /// folder, zips the folder beside it into zip_path, saves the visit, deletes the loose
        /// photos (they are in the zip) and starts the uploads, as QuickUtil does for a quick
        /// survey.
        /// </summary>
        private async Task FinishSurveyAsync()
        {
            Position pos = LocationService.LastKnownPosition;
            _visit_survey.end_datetime = DateTimeUtil.GetMillisSinceEpoch();
            _visit_survey.end_lat = pos == null ? (decimal?)null : (decimal)pos.Latitude;
            _visit_survey.end_lon = pos == null ? (decimal?)null : (decimal)pos.Longitude;
            _visit_survey.is_paused = false;

            // Device details are optional; a failure leaves the field unset.
            try
            {
                _visit_survey.app_version = CrossDeviceInfo.Current.AppVersion;
            }
            catch (Exception) { }
            try
            {
                _visit_survey.time_zone = AppSingleton.Instance.GetTimeZone();
            }
            catch (Exception) { }
            try
            {
                AppDeviceInfo adi = AppSingleton.Instance.GetDeviceInfo();
                _visit_survey.battery_level = adi.BatteryLevel;
                _visit_survey.battery_state = adi.BatteryState;
                _visit_survey.power_source = adi.PowerSource;
                _visit_survey.model = adi.Model;
                _visit_survey.manfacturer = adi.Manufacturer;
                _visit_survey.device_name = adi.Name;
                _visit_survey.device_version = adi.Version;
                _visit_survey.device_version_number = adi.VersionNumber;
                _visit_survey.idiom = adi.Idiom;
            }
            catch (Exception) { }

            serialized_survey serializable = new serialized_survey()
            {
                uuid = _visit_survey.uuid,
                email = AppSingleton.Instance.SQLiteDB.GetUser().email,
                survey_po_id = _visit_survey.survey_po_id,
                survey_id = _visit_survey.survey_id,
                survey_name = _visit_survey.survey_name,
                start_datetime = _visit_survey.start_datetime.GetValueOrDefault(),
                start_lat = _visit_survey.start_lat,
                start_lon = _visit_survey.start_lon,
                end_datetime = _visit_survey.end_datetime,
                end_lat = _visit_survey.end_lat,
                end_lon = _visit_survey.end_lon,
                platform = _visit_survey.platform,
                location_id = _visit_survey.location_id,
                asset_line_no = _visit_survey.asset_line_no,
                new_asset_uuid = _visit_survey.new_asset_uuid,
                app_version = _visit_survey.app_version,
                time_zone = _visit_survey.time_zone,
                battery_level = _visit_survey.battery_level,
                battery_state = _visit_survey.battery_state,
                power_source = _visit_survey.power_source,
                model = _visit_survey.model,
                manfacturer = _visit_survey.manfacturer,
                device_name = _visit_survey.device_name,
                device_version = _visit_survey.device_version,
                device_version_number = _visit_survey.device_version_number,
                idiom = _visit_survey.idiom,
                answers = _answers.ToList()
            };
            string jsonText = JsonConvert.SerializeObject(serializable);

            // The zip is written to the photo root, outside the folder it compresses.
            string folder = AppSingleton.Instance.GetAbsolutePhotoDirectory(_visit_survey.uuid);
            string jsonPath = Path.Combine(folder, _visit_survey.uuid + ".json");
            string zipPath = Path.Combine(AppSingleton.Instance.GetAbsolutePhotoDirectory(""), _visit_survey.uuid + ".zip");
            await Task.Run(() =>
            {
                AppSingleton.Instance.WriteJsonFile(jsonText, jsonPath);
                AppSingleton.Instance.CompressFolder(folder, zipPath);
            });

            // zip_path is stored after compressing so the upload always finds a finished archive.
            _visit_survey.zip_path = zipPath;
            AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(_visit_survey);

            foreach (string photoPath in _answers.Where(c => !string.IsNullOrEmpty(c.photo_path)).Select(c => c.photo_path))
            {
                AppSingleton.Instance.DeleteFile(AppSingleton.Instance.FixLibraryPathiOS(photoPath));
            }

            await UploadService.StartUploads();
        }

        #endregion
    }
}
