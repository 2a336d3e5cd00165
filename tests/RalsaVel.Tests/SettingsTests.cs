/*
 * Checks app_settings, LastSyncTimeUtil and the stored user against a real SQLite file. These
 * helpers reach the database through the static AppSingleton.Instance, so the constructor, which
 * xUnit runs again for each test, points that at a new repository in a new temp directory before
 * any helper is called. It also sets Stubs.Phone.DataDirectory to the same directory.
 */
using System;
using System.IO;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Util;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// app_settings, last_sync_time and the stored user, on a real SQLite file through the head's
    /// own AppSingleton.
    /// </summary>
    public class SettingsTests
    {
        readonly SQLiteRepository db;

        public SettingsTests()
        {
            Stubs.Phone.DataDirectory = Repo.NewTempDirectory("settings");
            db = new SQLiteRepository(Path.Combine(Stubs.Phone.DataDirectory, "RalsaVel.db3"));
            AppSingleton.Instance = new RalsaVel.Droid.AppSingleton { SQLiteDB = db };
        }

        [Fact]
        public void SettingsAreWrittenOnceAndReadTyped()
        {
            Assert.Null(app_settings.GetValue("PreloadData"));
            // Setting the same key twice must leave one row holding the last value.
            app_settings.SetValue("PreloadData", "");
            app_settings.SetValue("PreloadData", "Y");
            Assert.Equal("Y", app_settings.GetValue("PreloadData"));
            Assert.Equal(1, db.conn.Table<app_settings>().Count(c => c.key == "PreloadData"));

            app_settings.SetValue("SecondsInPublicStorage", 2);
            Assert.Equal(2, app_settings.GetIntValue("SecondsInPublicStorage"));
            // A value that is not a number reads as null through GetIntValue, the same as a
            // missing key.
            Assert.Null(app_settings.GetIntValue("PreloadData"));
            Assert.Null(app_settings.GetIntValue("missing"));
        }

        [Fact]
        public void LastSyncTimeStartsAtZeroAndKeepsWhatIsSet()
        {
            // The first read for a type creates its row with 0, which is why one row exists
            // afterwards.
            Assert.Equal(0, LastSyncTimeUtil.GetLastSyncTimeForType("pos").Result);
            Assert.Equal(1, db.conn.Table<last_sync_time>().Count());

            // A millisecond value is stored and read back unchanged.
            LastSyncTimeUtil.SetLastSyncTimeForType("pos", 1700000000123);
            Assert.Equal(1700000000123, LastSyncTimeUtil.GetLastSyncTimeForType("pos").Result);

            LastSyncTimeUtil.SetLastSyncTimeForUTCDateTime("survey", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            // The UTC DateTime is stored as Unix milliseconds, and the new type adds a second row.
            Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero).ToUnixTimeMilliseconds(), LastSyncTimeUtil.GetLastSyncTimeForType("survey").Result);
            Assert.Equal(2, db.conn.Table<last_sync_time>().Count());
        }

        [Fact]
        public void UserPasswordIsStoredEncrypted()
        {
            db.UpdateUser(new user { email = "tech@example.com", password = "survey123" });

            var row = db.conn.Table<user>().First();
            // The stored column differs from the plain password, while GetUser returns the
            // original.
            Assert.NotEqual("survey123", row.password);
            Assert.Equal("survey123", db.GetUser().password);

            db.UpdateUser(new user { email = "tech@example.com", password = null });
            // A null password is stored and read back as null.
            Assert.Null(db.GetUser().password);
        }
    }
}
