/*
 * The tests choose in Settings how long public photos are kept, write files with set ages into the
 * phone's public survey folder, and start the app again on the same data directory to see which
 * files are removed at start. The last test checks Sync Status, with an upload made while offline
 * and then sent by Sync Now.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The flyout's Settings (how long photos stay in the public folder, applied at the app's
    /// start) and Sync Status with its Sync Now.
    /// </summary>
    public class FlyoutTests
    {
        /// <summary>Writes a file last changed the given days ago, alone in its own folder of the phone's public survey folder.</summary>
        static string PublicFile(string data, string name, int daysOld)
        {
            // Folder and file share the name; the last write time, set back by daysOld days, is
            // the age the checks depend on.
            var dir = Path.Combine(data, "storage", "emulated", "0", "Public", "Surveys", name);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name + ".jpg");
            File.WriteAllText(path, name);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        static void WaitUntilGone(string file)
        {
            // The empty folders go after every file has been looked at.
            var dir = Path.GetDirectoryName(file);
            // Polls every 100 ms, for about 30 seconds at most, before failing with the folder's
            // path.
            for (int i = 0; i < 300 && Directory.Exists(dir); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(Directory.Exists(dir), dir);
        }

        static void KeepPhotos(Phone phone, string choice)
        {
            phone.Do("menu").Do("tap Settings");
            phone.Expect("== Settings [SettingsPage]");
            // Picks the choice on the second control of the Settings page and waits until the
            // picker shows it.
            phone.Do("pick 2 " + choice);
            phone.Expect("picker: " + choice);
        }

        /// <summary>Starts the app again on the same phone and waits for the site list.</summary>
        static Phone Restart(Backend backend, string data)
        {
            // Given the old data directory, the new phone goes straight to the site list without a
            // new login.
            var phone = new Phone(backend.Url, data);
            phone.Expect("== Vantage Point - Site List [POsPage]");
            return phone;
        }

        [Fact]
        public void PublicPhotosOlderThanTheChosenTimeAreDeletedAtStart()
        {
            using (var backend = new Backend())
            {
                string data;
                using (var phone = new Phone(backend.Url))
                {
                    phone.LogIn();
                    KeepPhotos(phone, "For 30 Days");
                    data = phone.DataDirectory;
                }
                // At 30 days, the 40-day-old file must go and the 10-day-old one stay.
                var old = PublicFile(data, "old", 40);
                var recent = PublicFile(data, "recent", 10);
                using (Restart(backend, data))
                {
                    WaitUntilGone(old);
                    Assert.True(File.Exists(recent));
                }
            }
        }

        [Fact]
        public void ForeverKeepsEveryPublicPhotoAWeekTheNewerOnesAndNeverNone()
        {
            using (var backend = new Backend())
            {
                string data;
                using (var phone = new Phone(backend.Url))
                {
                    phone.LogIn();
                    KeepPhotos(phone, "Forever, Until I Delete Them");
                    data = phone.DataDirectory;
                }
                var old = PublicFile(data, "old", 100);
                var lastWeek = PublicFile(data, "lastWeek", 8);
                var today = PublicFile(data, "today", 0);
                // "For 7 Days" is chosen only after this start, so all three files remain until
                // the next start; there the 100- and 8-day-old files go, and after "Never" today's
                // file goes too.
                using (var phone = Restart(backend, data))
                {
                    KeepPhotos(phone, "For 7 Days");
                    Assert.True(File.Exists(old) && File.Exists(lastWeek) && File.Exists(today));
                }
                using (var phone = Restart(backend, data))
                {
                    WaitUntilGone(old);
                    WaitUntilGone(lastWeek);
                    Assert.True(File.Exists(today));
                    KeepPhotos(phone, "Never");
                }
                using (Restart(backend, data))
                {
                    WaitUntilGone(today);
                }
            }
        }

        [Fact]
        public void SyncStatusShowsTheNextAttemptAndAPendingUploadThatSyncNowSends()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                phone.Do("menu").Do("tap Sync Status");
                phone.Expect("Next sync attempt: ");

                // Offline, the large checklist stays pending with the connection error; back
                // online, Sync Now sends it, and the backend then lists it among past surveys.
                phone.Do("back").Do("offline");
                DeveloperMenuTests.OpenDeveloperMenu(phone);
                phone.Do("tap Submit Large Test Survey").Do("tap Sync Status");
                phone.Expect("label: Test Large Survey / ");
                phone.Expect("Error: Please connect to the internet and try again.");

                phone.Do("online").Do("tap Sync Now");
                phone.Expect("label: There are no pending uploads.");
                Assert.Contains("Test Large Survey", backend.Get("api/surveys/GetPastSurveys"));
            }
        }
    }
}
