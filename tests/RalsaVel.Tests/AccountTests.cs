/*
 * Each test starts its own Backend and a Phone pointed at its URL, drives the app with typed
 * commands such as "type", "tap" and "answer", and checks the screens it reads back and sometimes
 * the phone's SQLite database. The using blocks dispose both at the end, so every test begins with
 * a new backend and a new phone.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using RalsaVel.Models;
using SQLite;
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// Logging in against the backend stand-in, the first data load over FTP, the forgotten password
    /// and signing out.
    /// </summary>
    public class AccountTests
    {
        [Fact]
        public void FirstLoginLoadsTheSitesAndStoresThePasswordEncrypted()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                // The wrong password comes first, so the test sees the error label and the emptied
                // password entry before the real login.
                phone.Do("type Email tech@example.com").Do("type Password wrong").Do("tap Submit");
                phone.Expect("label: The email or password you entered is incorrect.");
                Assert.Contains("entry Password: (placeholder Password)", phone.Screen());

                phone.LogIn();
                // Reading up to the end marker gives the whole site list screen: it must show six
                // rows and contain no "Closed" text.
                var list = phone.Expect("== end ==");
                Assert.Contains("list lstPOs: 6 rows", list);
                Assert.Contains("Prairie State Bank - Downtown", list);
                Assert.DoesNotContain("Closed", list);

                // Opened read-only so the check cannot change the phone's data; the single user
                // row must hold a password that is set but is not the one typed.
                using (var db = new SQLiteConnection(phone.DatabasePath, SQLiteOpenFlags.ReadOnly))
                {
                    var stored = db.Table<user>().Single().password;
                    Assert.False(string.IsNullOrEmpty(stored));
                    Assert.NotEqual("survey123", stored);
                }
            }
        }

        [Fact]
        public void SignOutClearsThePasswordAndLoggingInAgainRunsTheQuickUpdate()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                phone.LogIn();
                // After signing out the email stays filled in, but the password entry shows only
                // its placeholder again.
                phone.Do("menu").Do("tap Sign Out");
                phone.Expect("== [LoginPage]");
                var login = phone.Expect("== end ==");
                Assert.Contains("entry Email: tech@example.com", login);
                Assert.Contains("entry Password: (placeholder Password)", login);

                // The second login must not pass through InitialLoadPage.
                var shown = phone.LogIn();
                Assert.DoesNotContain("[InitialLoadPage]", shown);
            }
        }

        [Fact]
        public void ForgotPasswordSendsOnlyToKnownEmails()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                // An unknown address gets "Email Not Found"; a known one gets "Password Sent" and,
                // after OK, returns to the login page with the address still filled in.
                phone.Do("tap Forgot your password?").Do("type Email nobody@example.com").Do("tap Submit");
                phone.Expect("[alert] Email Not Found");
                phone.Do("answer OK").Do("type Email tech@example.com").Do("tap Submit");
                phone.Expect("[alert] Password Sent");
                phone.Do("answer OK");
                phone.Expect("== [LoginPage]");
                Assert.Contains("entry Email: tech@example.com", phone.Expect("== end =="));
            }
        }

        [Fact]
        public void InitialLoadWithFtpDownOffersTryAgain()
        {
            using (var backend = new Backend())
            using (var phone = new Phone(backend.Url))
            {
                // With FTP stopped the login itself goes through, but the first load fails at the
                // site list snapshot and offers Try Again, which succeeds once FTP is started
                // again.
                backend.StopFtp();
                phone.Do("type Email tech@example.com").Do("type Password survey123").Do("tap Submit");
                phone.Expect("== [InitialLoadPage]");
                var alert = phone.Expect("== end ==");
                Assert.Contains("[alert] Whoops! / Something went wrong.", alert);
                Assert.Contains("[answer] Try Again", alert);
                Assert.Contains("label: Getting the site list snapshot…", alert);

                backend.StartFtp();
                phone.Do("answer Try Again");
                phone.Expect("== Vantage Point - Site List [POsPage]");
            }
        }
    }
}
