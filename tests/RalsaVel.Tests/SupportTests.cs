/*
 * Sends support requests to a local Backend and checks what arrives: the backend's log line for
 * the request, and the zip that the phone keeps under its data directory. The zip is found by the
 * uuid that the log line carries. SentZip and Read open that zip and its entries so the tests can
 * check the copy of the database and the photo. One test starts from the login page and waits for
 * the backend's log line only after a login; the other starts from a site and sends an edited
 * photo.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using SkiaSharp;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The support request: from the login page, the menu and a site, with a photo, zipped with a copy
    /// of the database and sent to the backend.
    /// </summary>
    public class SupportTests
    {
        /// <summary>The request's zip on the phone, named by the uuid in the backend's log line.</summary>
        static ZipArchive SentZip(Phone phone, string logLine, out string uuid)
        {
            // The uuid is the fourth space-separated word of the log line, index 3 after Split, so
            // a change in the backend's wording makes the search below look for the wrong file
            // name.
            uuid = logLine.Split(' ')[3];
            // Single throws when there is no zip with that name, or more than one, anywhere below
            // the data directory, so a missing or duplicated request fails the test.
            var path = Directory.GetFiles(phone.DataDirectory, uuid + ".zip", SearchOption.AllDirectories).Single();
            // The caller disposes the returned archive; both tests open it in a using block.
            return ZipFile.OpenRead(path);
        }

        static byte[] Read(ZipArchiveEntry entry)
        {
            using (var s = entry.Open())
            using (var m = new MemoryStream())
            {
                // The entry's stream is copied whole into memory, so its bytes can be compared or
                // decoded after the entry is closed.
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        [Fact]
        public void ARequestFromTheLoginPageIsSentOnceTheUserLogsIn()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.Do("type Email tech@example.com").Do("tap Contact Us");
                phone.Expect("entry (Required): tech@example.com");
                phone.Do("type txtQuestion The map will not load.").Do("type txtPhoneNumber 2175550142");
                // The digits typed into the phone field come back formatted with parentheses and a
                // dash.
                phone.Expect("entry (Optional): (217) 555-0142");
                phone.Do("tap Submit Support Email");
                // The issue and the contact preference are still unset, so the first submit is
                // refused.
                phone.Expect("[alert] Whoops! / You must answer all the required questions. They are marked with a red asterisk.");
                phone.Do("answer Ok").Do("pick pickerIssue The app is broken.").Do("pick pickerContactPreference By Phone");
                phone.Do("gallery " + Repo.Picture).Do("tap icon file").Do("tap icon sync-alt").Do("tap Submit Support Email");
                phone.Expect("[toast] Support email sent! You will receive a confirmation email shortly.");
                phone.Expect("[LoginPage]");

                // The backend's log is awaited only after this login, so the request made on the
                // login page has to reach the backend after the user signs in.
                phone.Do("type Password survey123").Do("tap Submit");
                var line = backend.ExpectLog("support email");
                // Nothing stands between "site" and the colon, because a request from the login
                // page has no site.
                Assert.EndsWith("from tech@example.com (phone (217) 555-0142, By Phone) about site : The app is broken. (Respond today.) The map will not load.; 2 attachment(s)", line);
                using (var zip = SentZip(phone, line, out var uuid))
                {
                    Assert.NotNull(zip.GetEntry(uuid + "/RalsaVel.db3"));
                    var photo = SKBitmap.Decode(Read(zip.GetEntry(uuid + "/" + uuid + ".jpg")));
                    // The decoded photo is checked by its size, 48 wide and 64 high, not by its
                    // bytes.
                    Assert.Equal((48, 64), (photo.Width, photo.Height));
                }
            }
        }

        [Fact]
        public void ARequestFromASiteNamesItAndCarriesASketch()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do("menu").Do("tap Contact Us");
                phone.Expect("[SupportPage]");
                var page = phone.Expect("== end ==");
                Assert.Contains("entry (Required): tech@example.com", page);
                // When the page is opened from the menu, it has no site fields.
                Assert.DoesNotContain("Customer Name", page);

                // Two backs return to the site list, and the GPS fix is set before the row is
                // opened.
                phone.Do("back").Do("back").Do("gps 39.7817 -89.6501").Do("row lstPOs 2").Do("tap Support");
                phone.Expect("label: Customer Name");
                phone.Expect("entry txtCustomer: Prairie State Bank (disabled)");
                phone.Expect("entry txtCityState: Springfield, IL (disabled)");
                phone.Do("pick pickerIssue I need help with a job/checklist.").Do("type txtQuestion Which faces go on the pylon?");
                // A camera file that is no picture gets an alert, and the camera can be used again.
                phone.Do("camera " + Path.Combine(Repo.Root, "README.md")).Do("tap icon camera");
                phone.Expect("[alert] Whoops! / Something went wrong.");
                phone.Do("answer Ok");
                phone.Do("camera " + Repo.Picture).Do("tap icon camera").Do("tap icon edit");
                phone.Expect("[SketchPage, modal]");
                phone.Do("draw 4 10,10 100,100 200,50").Do("tap lblSave").Do("tap Submit Support Email");
                phone.Expect("[toast] Support email sent!");
                // After the request is sent, the app returns to the site's start page.
                phone.Expect("== Prairie State Bank - Downtown [StartSurvey]");

                var line = backend.ExpectLog("support email");
                Assert.Contains("about site 1001: I need help with a job/checklist. (Respond today.) Which faces go on the pylon?; 2 attachment(s)", line);
                using (var zip = SentZip(phone, line, out var uuid))
                {
                    // The sketch drawn on the photo changes it, so the JPEG that is sent differs
                    // from the picture on disk.
                    Assert.NotEqual(File.ReadAllBytes(Repo.Picture), Read(zip.GetEntry(uuid + "/" + uuid + ".jpg")));
                }
            }
        }
    }
}
