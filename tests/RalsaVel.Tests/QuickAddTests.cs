using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// A site's quick add: a quick picture or a quick note, each sent to the backend as a one-answer visit.
    /// </summary>
    public class QuickAddTests
    {
        static void OpenSite(Phone phone)
        {
            phone.LogIn();
            // Compass 123 sets the heading that the picture's map point must carry; row 2 is the
            // site opened.
            phone.Do("gps 39.7817 -89.6501").Do("compass 123").Do("row lstPOs 2");
            phone.Expect("== Prairie State Bank - Downtown [StartSurvey]");
        }

        [Fact]
        public void AQuickPictureIsSentWithItsPositionAndHeading()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                OpenSite(phone);
                // Backing out of the camera (no picture given) sends nothing.
                phone.Do("tap Quick Add").Do("answer Quick Picture");
                // With camera permission denied, Quick Picture must show the permission alert
                // rather than send.
                phone.Do("deny camera").Do("camera " + Repo.Picture).Do("tap Quick Add").Do("answer Quick Picture");
                phone.Expect("[alert] Camera Permission Required");
                phone.Do("answer Ok").Do("allow camera").Do("tap Quick Add").Do("answer Quick Picture");
                phone.Expect("[toast] Quick picture sent!");

                // Waits until the server logs the upload call before querying, since the upload
                // finishes after the toast.
                backend.ExpectLog("UploadVisitSurveyZip");
                // Single shows that only the permitted attempt was sent.
                Assert.Single(JArray.Parse(backend.Get("api/surveys/GetPastSurveys")));
                var dot = JArray.Parse(backend.Get("api/surveys/GetAllMapPoints")).Single();
                Assert.Equal("Quick Survey", (string)dot["survey_name"]);
                Assert.Equal(39.7817m, (decimal)dot["lat"]);
                Assert.Equal(123, (double)dot["compass_heading"]);
                using (var http = new HttpClient())
                {
                    // The image URL is fetched without a token, and its bytes must equal the
                    // original file exactly.
                    Assert.Equal(File.ReadAllBytes(Repo.Picture), http.GetByteArrayAsync((string)dot["image_url"]).Result);
                }
            }
        }

        [Fact]
        public void AQuickNoteIsSentOnAcceptAndNotOnCancel()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                OpenSite(phone);
                phone.Do("tap Quick Add").Do("answer Quick Note");
                // Accept is disabled until a note is typed.
                phone.Expect("button: Accept (disabled)");
                phone.Do("type txtNote Never mind.").Do("tap Cancel");
                phone.Expect("[StartSurvey]");
                phone.Do("tap Quick Add").Do("answer Quick Note").Do("type txtNote The side door is locked.").Do("tap Accept");
                phone.Expect("[toast] Quick note sent!");

                backend.ExpectLog("UploadVisitSurveyZip");
                // Single confirms that the cancelled note sent nothing.
                var visit = JArray.Parse(backend.Get("api/surveys/GetPastSurveys")).Single();
                var mini = JObject.Parse(backend.Get("api/surveys/DownloadMiniSurvey?surveyUuid=" + visit["ralsavel_visit_survey_uuid"]));
                Assert.Equal("The side door is locked.", (string)mini["answers"].Single()["answer_string"]);
            }
        }
    }
}
