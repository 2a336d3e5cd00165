/*
 * Tests open the developer menu and work its items through four helpers: one opens the menu, one
 * submits the large test checklist and waits for its upload, one runs a command and returns the
 * screen after it, and one checks that a screen shows two strings in order. The checks cover the
 * device log screen, the reloaded site list, the files copied into the phone's public folder, and
 * the map points and photos the backend returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using RalsaVel.Models;
using SQLite;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The developer menu that ten taps on the flyout's logo show: the device log, reloading all
    /// data, copying the photos to the public folder, the large test checklist and fixing the
    /// geocoordinates of uploaded photos.
    /// </summary>
    public class DeveloperMenuTests
    {
        internal static void OpenDeveloperMenu(Phone phone)
        {
            phone.Do("menu");
            // The menu counts as open only once its last item, Fix Geocoordinates, is on screen.
            for (int i = 0; i < 10; i++)
            {
                phone.Do("tap imgLogo");
            }
            phone.Expect("tap: Fix Geocoordinates");
        }

        /// <summary>Submits the large test checklist at a known position and waits until it is uploaded.</summary>
        static void SubmitLargeTestSurvey(Phone phone)
        {
            phone.Do("gps 39.7817 -89.6501");
            OpenDeveloperMenu(phone);
            phone.Do("tap Submit Large Test Survey");
            // The badge goes to 1 while the checklist waits to upload and back to 0 once it has
            // been sent.
            phone.Expect("[badge] 1");
            phone.Expect("[badge] 0");
        }

        /// <summary>Types the command and returns the screen it leads to.</summary>
        static string Run(Phone phone, string command)
        {
            // Expecting the echoed command first means the screen read up to the end marker is the
            // one after this command, not an earlier one.
            phone.Do(command).Expect("> " + command);
            return phone.Expect("== end ==");
        }

        static void InOrder(string screen, string first, string second)
        {
            // The second string is searched from the first one's position, so it must appear after
            // it; if either is missing, an index is -1 and the assertion fails, printing the
            // screen.
            int at = screen.IndexOf(first);
            Assert.True(at >= 0 && at < screen.IndexOf(second, at), screen);
        }

        [Fact]
        public void DeviceLogListsSearchesAndSortsTheLogRows()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                // The failed first load and the later failed sync, with the server stopped, give
                // the log the rows sorted and searched below.
                backend.StopFtp();
                phone.Do("type Email tech@example.com").Do("type Password survey123").Do("tap Submit");
                phone.Expect("[alert] Whoops!");
                backend.StartFtp();
                phone.Do("answer Try Again");
                phone.Expect("== Vantage Point - Site List [POsPage]");
                backend.StopServer();
                phone.Do("refresh lstPOs").Do("menu").Do("tap Sync Status");
                phone.Expect("Sync failed at ");

                phone.Do("back");
                OpenDeveloperMenu(phone);
                var log = Run(phone, "tap Show Device Log");
                // By default the later sync failure is listed above the earlier load failure;
                // choosing Date (Oldest) turns the order round.
                InOrder(log, "Section: | GetAuthTokenAsync", "Section: | PreloadData");
                Run(phone, "tap Sort");
                log = Run(phone, "answer Date (Oldest)");
                InOrder(log, "Section: | PreloadData", "Section: | GetAuthTokenAsync");
                log = Run(phone, "type Search DownloadFileFromFTP");
                Assert.Contains("list lstLogs: 1 rows", log);

                phone.Do("tap Show Full Message");
                phone.Expect("label: Message");
                // The full message holds the PreloadData frame and the stack trace the
                // DownloadFileFromFTP frame of the load failure.
                phone.Expect("at RalsaVel.IAppSingleton.PreloadData()");
                phone.Do("tap Done").Do("tap Show Full Stack Trace");
                phone.Expect("label: Stack Trace");
                phone.Expect("at RalsaVel.Droid.AppSingleton.DownloadFileFromFTP(");
            }
        }

        [Fact]
        public void ReloadAllDataDownloadsTheSiteListSnapshotAgain()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // FTP is stopped after login, so Reload All Data fails at the snapshot step and
                // offers Try Again, which reloads six sites once FTP is back.
                backend.StopFtp();
                OpenDeveloperMenu(phone);
                phone.Do("tap Reload All Data");
                phone.Expect("== [InitialLoadPage]");
                var load = phone.Expect("== end ==");
                Assert.Contains("[alert] Whoops! / Something went wrong.", load);
                Assert.Contains("label: Getting the site list snapshot…", load);

                backend.StartFtp();
                phone.Do("answer Try Again");
                phone.Expect("== Vantage Point - Site List [POsPage]");
                Assert.Contains("list lstPOs: 6 rows", phone.Expect("== end =="));
            }
        }

        [Fact]
        public void CopyFilesCopiesChecklistPhotosButNotJsonOnlyFolders()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // Takes a photo for a checklist on site row 4 and pauses it, so its photo stays on
                // the phone, then submits the large test checklist, which is uploaded.
                phone.Do("gps 39.7817 -89.6501").Do("row lstPOs 4").Do("tap Site Photo Check");
                phone.Do("camera " + Path.Combine(Repo.Root, "RalsaVel", "src", "ImageResources", "5mb.jpg")).Do("tap Take Photo");
                phone.Expect("label: Is your position accurate on the map below?");
                phone.Do("tap Yes");
                phone.Expect("label: Photo taken at");
                phone.Do("menu").Do("tap Pause Checklist");
                phone.Expect("[alert] Are you sure?");
                phone.Do("answer Yes");
                phone.Expect("== Lincoln Square Shops [StartSurvey]");
                SubmitLargeTestSurvey(phone);

                // The copy goes to a folder named with today's date in yyyyMMdd form under the
                // public Surveys folder.
                string copy = Path.Combine(phone.DataDirectory, "storage", "emulated", "0", "Public", "Surveys", "Full Copy " + DateTime.Now.ToString("yyyyMMdd"));
                string photo, zip, jsonOnly;
                using (var db = new SQLiteConnection(phone.DatabasePath, SQLiteOpenFlags.ReadOnly))
                {
                    // The paused visit's photo is expected in a folder named after its uuid; the
                    // uploaded large visit only as uuid.zip, with no folder of its own.
                    var paused = db.Table<ralsavel_visit_survey>().Single(c => c.is_paused);
                    var large = db.Table<ralsavel_visit_survey>().Single(c => !c.is_paused);
                    var answer = db.Table<ralsavel_visit_survey_answer>().Single(c => c.photo_path != null && c.ralsavel_visit_survey_uuid == paused.uuid);
                    photo = Path.Combine(copy, paused.uuid, Path.GetFileName(answer.photo_path));
                    zip = Path.Combine(copy, large.uuid + ".zip");
                    jsonOnly = Path.Combine(copy, large.uuid);
                }

                phone.Do("tap Copy Files To Public Dir");
                // Polls every 100 ms, for about 30 seconds at most, until both files exist.
                for (int i = 0; i < 300 && !(File.Exists(photo) && File.Exists(zip)); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(File.Exists(photo));
                Assert.True(File.Exists(zip));
                Assert.False(Directory.Exists(jsonOnly));
            }
        }

        [Fact]
        public void SubmitLargeTestSurveyUploadsAChecklistWithTheLargePhoto()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                SubmitLargeTestSurvey(phone);

                var points = JArray.Parse(backend.Get("api/surveys/GetAllMapPoints"));
                // All 25 map points belong to the large test checklist and carry the latitude set
                // before submitting.
                Assert.Equal(25, points.Count);
                Assert.All(points, p => Assert.Equal("Test Large Survey", (string)p["survey_name"]));
                Assert.Equal(39.7817m, (decimal)points[0]["lat"]);
                using (var http = new HttpClient())
                {
                    var photo = http.GetByteArrayAsync((string)points[0]["image_url"]).Result;
                    // The photo served for the first point must equal the bytes of 5mb.jpg.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Repo.Root, "RalsaVel", "src", "ImageResources", "5mb.jpg")), photo);
                }
            }
        }

        [Fact]
        public void FixGeocoordinatesShowsTheFilteredPointsAndSendsAMovedOne()
        {
            using (var backend = new Backend())
            {
                // The server is stopped while a second user is added to the Seed and started again
                // so that user can log in.
                backend.StopServer();
                var other = (JObject)backend.Seed["users"][0].DeepClone();
                other["email"] = "pat@example.com";
                other["first_name"] = "Pat";
                other["last_name"] = "Other";
                ((JArray)backend.Seed["users"]).Add(other);
                backend.StartServer();
                using (var phone = new Phone(backend.Url))
                {
                    // The second user submits the large checklist on one phone; the default user
                    // then opens Fix Geocoordinates on a second phone.
                    phone.Do("type Email pat@example.com").Do("type Password survey123").Do("tap Submit");
                    phone.Expect("== Vantage Point - Site List [POsPage]");
                    SubmitLargeTestSurvey(phone);
                }

                using (var phone = new Phone(backend.Url))
                {
                    phone.LogIn();
                    OpenDeveloperMenu(phone);
                    phone.Do("tap Fix Geocoordinates");
                    // No pins show until the filters change; after tapping Terry Tech and Accept
                    // the count reads 1 and the map shows the 25 points centred on the submitted
                    // position.
                    phone.Expect("map MyMap: no region, 0 pins");
                    phone.Do("tap Change Filters (2)");
                    phone.Expect("== Refine Results [FilterPage, modal]");
                    phone.Do("tap Terry Tech").Do("tap Accept");
                    phone.Expect("button: Change Filters (1)");
                    phone.Expect("map MyMap: centre 39.7817, -89.6501, 25 pins");

                    // Point 3 is moved on the map page and saved, and the screen then shows its
                    // pin at the new position.
                    phone.Do("tap 3").Do("tap Move Point");
                    phone.Expect("== [MapPointPage, modal]");
                    phone.Do("map 2 39.79 -89.66").Do("tap Save");
                    phone.Expect("pin: 39.79, -89.66");
                }
                // Exactly one point has the new latitude; it also has the new longitude and keeps
                // the first latitude in orig_lat.
                var moved = JArray.Parse(backend.Get("api/surveys/GetAllMapPoints")).Where(p => (decimal)p["lat"] == 39.79m).ToList();
                Assert.Single(moved);
                Assert.Equal(-89.66m, (decimal)moved[0]["lon"]);
                Assert.Equal(39.7817m, (decimal)moved[0]["orig_lat"]);
            }
        }
    }
}
