/*
 * Checks the app's sync with a local Backend by changing the backend between syncs. Each test
 * either stops it, adds sites to its seed or changes a user's password, and every seed change is
 * made while the server is stopped and before it starts again. AddSite copies the first seeded
 * site and gives the copy a new id and name, so only those two fields tell it apart from the first
 * site.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The sync with the backend: its status, refreshing the shown site list, and a login the
    /// backend refuses during a sync.
    /// </summary>
    public class SyncTests
    {
        static void AddSite(Backend backend, int id, string name)
        {
            // DeepClone keeps the copy separate from the first site, so changing the id and name
            // leaves that site as it was.
            var site = (JObject)backend.Seed["survey_po"][0].DeepClone();
            site["id"] = id;
            site["familiar_name"] = name;
            ((JArray)backend.Seed["survey_po"]).Add(site);
        }

        [Fact]
        public void SyncStatusShowsTheLastSyncAndAFailedOne()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do("menu").Do("tap Sync Status");
                phone.Expect("label: In sync as of ");

                // With the server stopped, the refresh fails and the status page reports the
                // failure instead of the last sync.
                backend.StopServer();
                phone.Do("back").Do("back").Do("refresh lstPOs");
                phone.Do("menu").Do("tap Sync Status");
                phone.Expect("Sync failed at ");
            }
        }

        [Fact]
        public void PullAndUpdateSiteListRefreshTheShownList()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();

                backend.StopServer();
                AddSite(backend, 9001, "Added Site One");
                backend.StartServer();
                phone.Do("refresh lstPOs");
                phone.Expect("Added Site One");

                backend.StopServer();
                AddSite(backend, 9002, "Added Site Two");
                backend.StartServer();
                // Update Site List opens its own page, and back returns to the list, which must
                // already show the new site.
                phone.Do("menu").Do("tap Update Site List").Do("back");
                phone.Expect("Added Site Two");
            }
        }

        [Fact]
        public void LoginRefusedDuringSyncGoesToTheLoginPage()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();

                backend.StopServer();
                // The login the phone has stored no longer matches, so the next refresh is
                // refused.
                backend.Seed["users"][0]["password"] = "changed-at-the-office";
                backend.StartServer();
                phone.Do("refresh lstPOs");
                phone.Expect("== [LoginPage]");
            }
        }
    }
}
