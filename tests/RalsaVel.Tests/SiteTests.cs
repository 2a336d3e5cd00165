using System.Linq;
using RalsaVel.Models;
using SQLite;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The site list and a site's page, on the seeded sites around Springfield (one in Decatur).
    /// </summary>
    public class SiteTests
    {
        // In Springfield, 1.2 miles from Capital Fuel #112 and 37 from Decatur.
        const string Springfield = "gps 39.7817 -89.6501";

        [Fact]
        public void SitesAreListedNearestFirstWithTheirDistance()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do(Springfield);
                // The full row text holds the name, distance, description, order, location and PO
                // path, and the street line; the nearest site is row 1.
                phone.Expect("row 1: Capital Fuel #112 | 1.2 mi | Inspect every canopy and pole light. | Order 51400  ➙  Loc 112  ➙  PO 880310 | 1701 S MacArthur Blvd");
                // The Decatur site is last, at 37.2 miles.
                phone.Expect("row 6: Lincoln Square Retail - Decatur | 37.2 mi");
            }
        }

        [Fact]
        public void SearchClearAndSortChangeTheList()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do(Springfield).Do("type txtSearch decatur");
                phone.Expect("list lstPOs: 1 rows");
                phone.Do("tap lblClear");
                // Clearing the search brings back all six sites.
                phone.Expect("list lstPOs: 6 rows");
                phone.Do("tap lblSortIcon");
                phone.Expect("[sheet] Sort by…");
                phone.Do("answer Distance (Farthest)");
                phone.Expect("row 1: Lincoln Square Retail - Decatur");
                phone.Do("tap lblSortIcon").Do("answer City (A-Z)");
                // Sorting by city A-Z puts Decatur ahead of Springfield.
                phone.Expect("row 1: Lincoln Square Retail - Decatur");
                phone.Expect("row 2: Capital Fuel");
            }
        }

        [Fact]
        public void RowButtonsOpenMapEmailCallAndDescription()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // The screen command prints the list rows, so row 2's line can be matched.
                phone.Do(Springfield).Do("screen");
                phone.Expect("row 2: Prairie State Bank - Downtown");
                phone.Do("tap Show Full Description");
                phone.Expect("label: Description");
                phone.Expect("Remove the old faces and take them back to the shop.");
                phone.Do("tap Done");
                phone.Do("tap 5");
                // Each launch line is URL-encoded, with spaces as %20, the comma as %2C and # as
                // %23.
                phone.Expect("[launch] geo:0,0?q=1701%20S%20MacArthur%20Blvd%2C%20Springfield%2C%20IL%2062704(Capital%20Fuel%20%23112)");
                phone.Do("tap 6");
                phone.Expect("[launch] mailto:dana.whitfield@example.com?subject=Vantage%20Point%20App%20-%20Question%20About%20PO%20880310&body=I%20have%20a%20question");
                phone.Do("tap 7");
                phone.Expect("[launch] tel:217-555-0142");
            }
        }

        [Fact]
        public void SitePagesListTheChecklistsTheirProjectsPick()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // Each site page is checked for the checklists it must and must not offer.
                phone.Do(Springfield).Do("row lstPOs 2");
                phone.Expect("== Prairie State Bank - Downtown [StartSurvey]");
                var page = phone.Expect("== end ==");
                Assert.Contains("tap: Sign Installation Survey", page);
                Assert.DoesNotContain("Site Photo Check", page);
                phone.Do("tap Instructions");
                phone.Expect("label: Park in the alley behind the branch.");
                phone.Do("tap Done").Do("tap Quick Add");
                phone.Expect("[sheet] What would you like to send?");
                phone.Do("answer Nevermind").Do("tap Support");
                phone.Expect("[SupportPage]");

                // Two backs leave the support page and then the site page.
                phone.Do("back").Do("back").Do("row lstPOs 6");
                phone.Expect("== Lincoln Square Retail - Decatur [StartSurvey]");
                page = phone.Expect("== end ==");
                Assert.Contains("tap: Site Photo Check", page);
                Assert.DoesNotContain("Instructions", page);

                phone.Do("back").Do("row lstPOs 1");
                phone.Expect("== Capital Fuel #112 [StartSurvey]");
                page = phone.Expect("== end ==");
                Assert.Contains("tap: Arrival Check-In", page);
                Assert.Contains("tap: View Site Assets", page);
                Assert.DoesNotContain("Canopy Light Inspection", page);
            }
        }

        [Fact]
        public void PendingUploadsShowABannerThatOpensTheSyncStatus()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // With the server stopped, the quick note cannot upload and stays pending.
                backend.StopServer();
                phone.Do(Springfield).Do("row lstPOs 4").Do("tap Quick Add").Do("answer Quick Note");
                phone.Do("type txtNote The side door is locked.").Do("tap Accept");
                phone.Do("back");
                // With one pending upload the banner uses the singular wording.
                phone.Expect("tap: There is 1 pending survey upload.");
                phone.Do("tap There is 1 pending survey upload.");
                phone.Expect("== Sync Status [SyncStatusPage]");
            }
        }

        [Fact]
        public void AFarSiteAsksBeforeTheChecklistBegins()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // Row 6 is about 37 miles from the fix, which is far enough to trigger the prompt.
                phone.Do(Springfield).Do("row lstPOs 6").Do("tap Site Photo Check");
                phone.Expect("[alert] Are you sure? / Are you sure this is the correct location? It looks like you're about 37 miles away.");
                phone.Do("answer No");
                phone.Expect("[StartSurvey]");
                phone.Do("tap Site Photo Check").Do("answer Yes");
                phone.Expect("== Site Photo Check [SurveyPage]");

                // Read-only on the app's own database file, so the app's data is left as it is.
                using (var db = new SQLiteConnection(phone.DatabasePath, SQLiteOpenFlags.ReadOnly))
                {
                    // Single shows that the declined attempt created no visit.
                    var visit = db.Table<ralsavel_visit_survey>().Single();
                    Assert.Equal(2, visit.survey_id);
                    Assert.Equal(39.7817m, visit.start_lat);
                    // The visit started with 5 answer rows already created.
                    Assert.Equal(5, db.Table<ralsavel_visit_survey_answer>().Count(c => c.ralsavel_visit_survey_uuid == visit.uuid));
                }
            }
        }
    }
}
