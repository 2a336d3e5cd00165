using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// Uploaded checklists on the device: the recent list, one checklist with its photos, sharing a
    /// photo and changing an answer, its photo and its point on the map.
    /// </summary>
    public class PastSurveyTests
    {
        /// <summary>Takes "Site Photo Check" at Lincoln Square Shops (photo, "Fair", comment, signature), waits until the server has it and opens it from "My Recent Checklists".</summary>
        static void OpenUploadedPhotoCheck(Phone phone, Backend backend)
        {
            phone.LogIn();
            // A GPS fix is given before the list row is opened so the site list has a position to
            // measure from.
            phone.Do("gps 39.7817 -89.6501").Do("row lstPOs 4").Do("tap Site Photo Check");
            // The camera command hands the device the repository picture before Take Photo, so the
            // photo question ends up holding an actual image.
            phone.Do("camera " + Repo.Picture).Do("tap Take Photo");
            // The test types nothing more until the location question has been printed; after that
            // the whole answer sequence is queued in one chain.
            phone.Expect("label: Is your position accurate on the map below?");
            phone.Do("tap Yes").Do("tap Next").Do("pick Answer Fair").Do("tap Next").Do("tap Next").Do("type Answer nice shop").Do("tap Next");
            phone.Expect("button: Sign");
            // The draw command gives the signature pad strokes; the test then waits for "Signed."
            // before finishing.
            phone.Do("tap Sign").Do("draw 2 10,10 150,80").Do("tap lblSave");
            phone.Expect("label: Signed.");
            phone.Do("tap Finish");
            // The upload finishes after the checklist closes, so without this wait the recent list
            // could still be empty when it opens.
            WaitForUploads(backend, 1);
            phone.Do("menu").Do("tap My Recent Checklists");
            phone.Expect("list lstSurveys: 1 rows");
            // Opening row 1 works because exactly one checklist was uploaded.
            phone.Do("row lstSurveys 1");
        }

        /// <summary>
        /// Polls the server's past surveys every 100 ms, up to 300 times (about 30 s), until the
        /// array holds at least count entries. A timeout returns silently, so a missing upload
        /// surfaces at the caller's next Expect or assertion. Each poll logs in again through
        /// Backend.Get.
        /// </summary>
        static void WaitForUploads(Backend backend, int count)
        {
            for (int i = 0; i < 300 && JArray.Parse(backend.Get("api/surveys/GetPastSurveys")).Count < count; i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void RecentChecklistsAreNewestFirstAndSearchable()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // Arrival Check-In at both Capital Fuel sites: its survey allows no location changes.
                foreach (var row in new[] { 1, 5 })
                {
                    // Rows 1 and 5 of the site list are the two sites whose visits are compared
                    // below.
                    phone.Do("gps 39.7817 -89.6501").Do("row lstPOs " + row).Do("tap Arrival Check-In");
                    phone.Do("tap Next").Do("type Answer Sam Reyes").Do("tap Finish");
                    phone.Expect("== Vantage Point - Site List [POsPage]");
                    // The first pass waits for 1 upload and the second for 2, so both visits are
                    // on the server before the list is opened.
                    WaitForUploads(backend, row == 1 ? 1 : 2);
                }

                phone.Do("menu").Do("tap My Recent Checklists");
                phone.Expect("list lstSurveys: 2 rows");
                // The site visited second (list row 5) comes first, showing newest-first order.
                phone.Expect("row 1: Arrival Check-In | Capital Fuel #118");
                phone.Expect("row 2: Arrival Check-In | Capital Fuel #112");
                // The typed search leaves only the checklist from the site visited first.
                phone.Do("type 1 macarthur");
                phone.Expect("list lstSurveys: 1 rows");
                phone.Expect("row 1: Arrival Check-In | Capital Fuel #112");
                phone.Do("tap lblClear");
                phone.Expect("list lstSurveys: 2 rows");

                phone.Do("row lstSurveys 1");
                phone.Expect("label: Sam Reyes");
                // Tapping element 6 of the checklist opens the change-answer modal for the typed
                // answer.
                phone.Do("tap 6");
                phone.Expect("[ChangeAnswerPage, modal]");
                // Expect returns everything printed between the modal marker and the end marker,
                // so the asserts below see only this modal.
                var page = phone.Expect("== end ==");
                Assert.Contains("entry Answer: Sam Reyes", page);
                Assert.DoesNotContain("Change Location", page);

                // Back from a checklist, the search still narrows the list.
                phone.Do("tap Cancel").Do("back");
                phone.Expect("[PastSurveysPage]");
                phone.Do("type 1 macarthur");
                phone.Expect("list lstSurveys: 1 rows");
            }
        }

        [Fact]
        public void WithTheServerDownTheListAsksToTryAgain()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // The server is stopped after login, so only the list fetch fails.
                backend.StopServer();
                phone.Do("menu").Do("tap My Recent Checklists");
                phone.Expect("[alert] Whoops! / There was an issue getting your past checklists.");
                phone.Do("answer Nevermind");
                // Nevermind goes back to the menu page with the menu still open, so the next
                // command can tap the menu item again.
                phone.Expect("== Vantage Point - Site List [POMenuItemPage, menu open]");

                phone.Do("menu").Do("tap My Recent Checklists");
                phone.Expect("[alert] Whoops!");
                // The server is restarted before Try Again, so the retry succeeds. The list is
                // empty because nothing was uploaded in this test.
                backend.StartServer();
                phone.Do("answer Try Again");
                phone.Expect("list lstSurveys: 0 rows");
            }
        }

        [Fact]
        public void AChecklistShowsItsAnswersAndSharesAPhoto()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                OpenUploadedPhotoCheck(phone, backend);
                phone.Expect("== Site Photo Check - ");
                phone.Expect("label: Photo of the storefront");
                phone.Expect("tap: (image)");
                phone.Expect("button: Change Photo");
                phone.Expect("label: Fair");
                phone.Expect("label: nice shop");
                phone.Expect("label: Signature of the store contact");
                // The bracketed 14 is the element number of the signature image in the printed
                // page.
                phone.Expect("[14] tap: (image)");

                // Element 2 is the storefront photo; tapping it opens the photo view with its
                // question.
                phone.Do("tap 2");
                phone.Expect("label: Question: Photo of the storefront");
                phone.Do("tap Share");
                phone.Expect("[intent] SEND image/jpeg STREAM=content://");
                // Single requires exactly one shared temp file anywhere under the phone's data
                // directory.
                var shared = Directory.GetFiles(phone.DataDirectory, "_temp_icon.jpg", SearchOption.AllDirectories).Single();
                // The shared file must decode to a bitmap 64 pixels wide.
                Assert.Equal(64, SKBitmap.Decode(shared).Width);
            }
        }

        [Fact]
        public void ChangedAnswersAreSentShownAndServedBack()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                OpenUploadedPhotoCheck(phone, backend);
                // Element 12 must be the comment's Change Answer button, because the test taps 12
                // twice below.
                phone.Expect("[12] button: Change Answer");
                phone.Do("tap 6");
                phone.Expect("picker Tap to Answer: Fair  {Good | Fair | Poor}");
                // The picker starts on the submitted answer, Fair, and Poor replaces it.
                phone.Do("pick 2 Poor").Do("tap Save");
                phone.Expect("label: Poor");
                phone.Do("tap 12");
                phone.Expect("entry Answer: nice shop");
                phone.Do("type Answer closed for remodel").Do("tap Save");
                phone.Expect("label: closed for remodel");

                // A 4 x 1 picture from the camera, and the point moved on the map.
                var header = Path.Combine(Repo.Root, "RalsaVel", "src", "ImageResources", "ZalveFen_Header.png");
                phone.Do("tap Change Photo");
                phone.Expect("[ChangeAnswerPage, modal]");
                phone.Do("camera " + header).Do("tap Take Photo").Do("tap Change Location");
                // The map starts on the GPS fix used when the checklist was taken.
                phone.Expect("map MyMap: centre 39.7817, -89.6501");
                phone.Do("map 2 39.79 -89.66").Do("tap Save");
                phone.Expect("label: Location: 39.79, -89.66");
                // The second Save closes the photo modal, which sends the photo and the moved
                // point together.
                phone.Do("tap Save");
                phone.Expect("[MiniSurveyPage]");

                // Only one checklist was uploaded, so index 0 is this visit.
                var visit = JArray.Parse(backend.Get("api/surveys/GetPastSurveys"))[0]["ralsavel_visit_survey_uuid"];
                var answers = JObject.Parse(backend.Get("api/surveys/DownloadMiniSurvey?surveyUuid=" + visit))["answers"];
                // The decimal literals make the comparison exact; the stored point must equal the
                // map tap of 39.79, -89.66.
                Assert.Equal(39.79m, (decimal)answers[0]["adjusted_lat"]);
                Assert.Equal(-89.66m, (decimal)answers[0]["adjusted_lon"]);
                // A width of 4 shows that the replacement picture, not the first photo, is stored
                // on the server.
                Assert.Equal(4, SKBitmap.Decode(Convert.FromBase64String((string)answers[0]["base_64_image"])).Width);
                // Answer 1 is the picker and answer 3 is the comment, matching the edits made
                // above.
                Assert.Equal("Poor", (string)answers[1]["answer_string"]);
                Assert.Equal("closed for remodel", (string)answers[3]["answer_string"]);

                // Opened again, the checklist comes from the server; a second move starts where the first ended.
                phone.Do("back");
                phone.Expect("[PastSurveysPage]");
                phone.Do("row lstSurveys 1");
                phone.Expect("[MiniSurveyPage]");
                phone.Expect("label: Poor");
                phone.Expect("label: closed for remodel");
                phone.Do("tap Change Photo");
                // The photo modal shows the point saved on the server, not the original GPS fix.
                phone.Expect("label: Location: 39.79, -89.66");
                phone.Do("tap Change Location");
                phone.Expect("map MyMap: centre 39.79, -89.66");
                phone.Do("map 2 39.8 -89.67").Do("tap Save");
                phone.Expect("label: Location: 39.8, -89.67");
                phone.Do("tap Save");
                phone.Expect("[MiniSurveyPage]");
                phone.Do("tap Change Photo");
                phone.Expect("label: Location: 39.8, -89.67");

                // With the server stopped, only the next save can fail; Cancel itself needs no
                // server.
                backend.StopServer();
                phone.Do("tap Cancel");
                phone.Expect("[MiniSurveyPage]");
                phone.Do("tap 12");
                phone.Expect("entry Answer: closed for remodel");
                phone.Do("type Answer reopened").Do("tap Save");
                phone.Expect("[alert] Whoops! / The change could not be saved.");
                phone.Do("answer Ok");
                // After the failed save the entry still holds the typed text, so the edit is not
                // lost.
                phone.Expect("entry Answer: reopened");
            }
        }
    }
}
