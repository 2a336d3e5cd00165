/*
 * Each test logs in, gives the phone a GPS position and opens a site's asset page, then works the
 * asset list or the new-asset form. Results are checked on screen, in the phone's database, in the
 * zip kept for a new asset and through the backend's API. Tests that need other data edit the
 * backend's Seed JSON and restart its server before the phone connects, so that the changed data
 * is served.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using RalsaVel.Models;
using SkiaSharp;
using SQLite;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The site assets of the asset-mode project (Capital Fuel #112 with three assets, #118 with one):
    /// listing them, beginning an asset's checklist, and adding a new asset.
    /// </summary>
    public class AssetTests
    {
        /// <summary>Opens the site's asset page; row 1 is Capital Fuel #112, row 5 Capital Fuel #118.</summary>
        static string OpenAssets(Phone phone, int row)
        {
            // The wait for "Asset #1" lets the list fill before the page is read up to its end
            // marker.
            phone.Do("row lstPOs " + row).Do("tap View Site Assets").Do("wait Asset #1");
            phone.Expect("[AssetPage]");
            return phone.Expect("== end ==");
        }

        [Fact]
        public void AssetsAreListedAndATappedAssetGetsItsChecklistAndSurveyTime()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do("gps 39.7817 -89.6501");
                var page = OpenAssets(phone, 1);
                // An asset row joins its property values with " / " and reads "Last surveyed:
                // never" while no visit has been recorded for it.
                Assert.Contains("row 2: Asset #2 | Asset Tag: CF112-L2 / Fixture Type: Metal Halide / Pole Height (ft): 18 / Wattage: 250 / Has Photocell: NO / Install Date: 03/02/2016 / Notes: North canopy over pumps 3-4 | Last surveyed: never", page);

                phone.Do("row lstAssets 2");
                phone.Expect("== Canopy Light Inspection [SurveyPage]");
                var visit = phone.Read(db => db.Table<ralsavel_visit_survey>().Single(), v => true);
                Assert.Equal(2, visit.asset_line_no);
                Assert.Equal(5001, visit.location_id);

                // Steps through the checklist: a yes, the number 4, then a photo taken and
                // confirmed before Finish.
                phone.Do("pick Answer Yes").Do("tap Next").Do("type Answer 4").Do("tap Next");
                phone.Do("camera " + Repo.Picture).Do("tap Take Photo").Do("tap Yes").Do("tap Finish");
                phone.Expect("[POsPage]");
                // Once the visit's ws_end_ts is set, row 2 shows a date and time, while the other
                // asset still reads "never".
                phone.Read(db => db.Table<ralsavel_visit_survey>().Single().ws_end_ts, t => t != null);

                page = OpenAssets(phone, 1);
                Assert.Matches(@"row 2: Asset #2 \|.*\| Last surveyed: \d+/\d+/\d{4} \d+:\d\d [AP]M", page);
                Assert.Contains("Pole light at the entrance | Last surveyed: never", page);
            }
        }

        [Fact]
        public void ANewAssetIsRefusedWithoutItsRequiredPropertiesThenUploadedAndListedAfterTheNextSync()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do("gps 39.7817 -89.6501");
                OpenAssets(phone, 5);
                phone.Do("tap Add New Asset");
                // The form's controls are addressed by number; 46 is the last one, which takes the
                // replacement cost typed below.
                phone.Expect("[46] entry: (empty)");

                // Bottom up, so the numbers above stay put.
                phone.Do("type 46 1250.00").Do("tap Wall").Do("tap Canopy");
                // Choosing LED after Metal Halide changes the Lamp Color choices to the list
                // expected next, from which 5000K is then picked.
                phone.Do("pick 18 Metal Halide").Do("pick 18 LED");
                phone.Expect("{ | Unknown | 4000K | 5000K}");
                phone.Do("pick 37 5000K").Do("type 31 South canopy").Do("pick 29 2024-05-01").Do("tap Yes");
                phone.Do("type 22 175.5").Do("type 20 20").Do("type 16 CF118-L2");
                // The photos are added but the sketch at 4 is left out, so the first submit is
                // refused for a missing required answer.
                phone.Do("gallery " + Repo.Picture).Do("tap 13").Do("tap 14").Do("camera " + Repo.Picture).Do("tap 7");
                phone.Do("tap Submit Asset").Do("wait Whoops!");
                phone.Expect("[alert] Whoops! / You must answer all the required questions. They are marked with a red asterisk.");

                phone.Do("answer Ok").Do("tap 4");
                phone.Expect("[SketchPage, modal]");
                // Draws a line through three points on the sketch at 4; saving it returns to the
                // form, which can then be submitted.
                phone.Do("draw 4 10,10 100,100 200,50").Do("tap lblSave");
                phone.Expect("[NewAssetPage]");
                phone.Do("tap Submit Asset").Do("wait Thank you!");
                phone.Expect("[alert] Thank you! / Thank you for adding this asset!");
                phone.Do("answer Ok");
                phone.Expect("[AssetPage]");
                phone.Read(db => db.Table<new_asset>().Single().ws_sync_on, t => t != null);

                var values = JArray.Parse(backend.Get("api/pos/GetAllAssetPropertiesForLocation?location_id=5002")).Where(c => (int)c["location_asset_line_no"] == 2).ToList();
                Assert.Equal(new[] { -4, -3, -2 }, values.Where(c => ((string)c["value"]).EndsWith(".jpg")).Select(c => (int)c["customer_group_asset_property_line_no"]));
                // Photo #3, the 64 x 48 gallery picture turned once.
                var turned = (string)values.Single(c => (int)c["customer_group_asset_property_line_no"] == -2)["value"];
                using (var http = new HttpClient())
                {
                    // A width of 48 where the picture was 64 wide shows that width and height were
                    // swapped before the upload.
                    Assert.Equal(48, SKBitmap.Decode(http.GetByteArrayAsync(backend.Url + "api/surveys/GetRalsaVelAnswerPhoto?uuid=" + turned.Replace(".jpg", "")).Result).Width);
                }

                // After the list is refreshed the phone goes offline, so the asset shown next has
                // to come from the phone's own data.
                phone.Do("back").Do("back").Do("refresh lstPOs").Do("offline");
                var page = OpenAssets(phone, 5);
                // Yes/no values show as YES, the multiple choice as "Canopy;Wall", and an asset
                // that was only added reads "Last surveyed: unknown".
                Assert.Contains("row 2: Asset #2 | Asset Tag: CF118-L2 / Fixture Type: LED / Pole Height (ft): 20 / Wattage: 175.5 / Has Photocell: YES / Install Date: ", page);
                Assert.Contains(" / Notes: South canopy / Lamp Color: 5000K / Mounting: Canopy;Wall / Replacement Cost: 1250.00 | Last surveyed: unknown", page);

                // An upload the backend refuses, here for a site it no longer has, waits before it is sent again.
                ((JArray)backend.Seed["survey_po"]).RemoveAt(4);
                // The restart serves the Seed without the removed site, so the next asset upload
                // is answered with 400.
                backend.StopServer();
                backend.StartServer();
                phone.Do("online").Do("tap Add New Asset").Do("type 16 CF118-L3").Do("camera " + Repo.Picture).Do("tap 3").Do("tap Submit Asset");
                phone.Do("wait Thank you!").Do("answer Ok");
                // Exactly one 400 after three more seconds shows that the refused upload was not
                // sent again within that time.
                backend.ExpectLog("-> 400");
                Thread.Sleep(3000);
                Assert.Equal(1, backend.CountLog("-> 400"));
            }
        }

        [Fact]
        public void ANewAssetWhoseValueMapsToAChecklistOffersItAndYesBeginsIt()
        {
            using (var backend = new Backend())
            {
                // Two properties take their defaults from the same choice of Fixture Type.
                backend.Seed["customer_group_asset_property"][2]["default_value"] = "{Fixture Type|High Pressure Sodium}25";
                backend.Seed["customer_group_asset_property"][3]["default_value"] = "{Fixture Type|High Pressure Sodium}400";
                backend.StopServer();
                backend.StartServer();
                using (var phone = new Phone(backend.Url))
                {
                    phone.LogIn();
                    phone.Do("gps 39.7817 -89.6501");
                    OpenAssets(phone, 1);
                    // Besides the fixture type, only the asset tag and one photo are given before
                    // submitting.
                    phone.Do("tap Add New Asset").Do("pick 18 High Pressure Sodium").Do("type 16 CF112-L4");
                    phone.Do("camera " + Repo.Picture).Do("tap 3").Do("tap Submit Asset").Do("wait Do you want");
                    phone.Expect("[alert] Thank you! / Thank you for adding this asset. Your response indicates this asset may require a Canopy Light Inspection response. Do you want to start this checklist now?");
                    phone.Do("answer Yes");
                    phone.Expect("== Canopy Light Inspection [SurveyPage]");

                    using (var db = new SQLiteConnection(phone.DatabasePath, SQLiteOpenFlags.ReadOnly))
                    {
                        var visit = db.Table<ralsavel_visit_survey>().Single();
                        // The visit is tied to the new asset by its uuid, has no asset line
                        // number, and runs checklist 4.
                        Assert.Equal(db.Table<new_asset>().Single().uuid, visit.new_asset_uuid);
                        Assert.Equal(4, visit.survey_id);
                        Assert.Null(visit.asset_line_no);

                        // "Has Photocell" was left at its default, "no"; Pole Height and Wattage took theirs.
                        using (var zip = ZipFile.OpenRead(db.Table<new_asset>().Single().zip_path))
                        using (var json = new StreamReader(zip.Entries.Single(c => c.Name.EndsWith(".json")).Open()))
                        {
                            // The answers come from the single .json entry in the zip stored for
                            // the new asset.
                            var answers = JObject.Parse(json.ReadToEnd())["answers"];
                            Assert.Contains(answers, c => (int)c["line_no"] == 5 && (string)c["answer_string"] == "NO");
                            Assert.Contains(answers, c => (int)c["line_no"] == 3 && (string)c["answer_string"] == "25");
                            Assert.Contains(answers, c => (int)c["line_no"] == 4 && (string)c["answer_string"] == "400");
                        }
                    }
                }
            }
        }

        [Fact]
        public void AProjectWithoutADefaultChecklistSaysSoWhenAnAssetIsTapped()
        {
            using (var backend = new Backend())
            {
                // Clearing the first project's default checklist makes tapping an asset show an
                // alert instead of opening a checklist.
                backend.Seed["projects_for_asset_survey_map"][0]["default_survey_id"] = null;
                backend.StopServer();
                backend.StartServer();
                using (var phone = new Phone(backend.Url))
                {
                    phone.LogIn();
                    phone.Do("gps 39.7817 -89.6501");
                    OpenAssets(phone, 1);
                    phone.Do("row lstAssets 1");
                    phone.Expect("[alert] Whoops! / There is no asset checklist for this site.");
                    phone.Do("answer Ok");
                    phone.Expect("[AssetPage]");
                }
            }
        }
    }
}
