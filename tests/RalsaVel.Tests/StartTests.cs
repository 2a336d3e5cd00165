/*
 * Starts the app against an address where no server listens, then checks the login page's text,
 * the message for an empty field and the two messages for a failed login. Each test drives a new
 * Phone through Do and reads it back with Screen or Expect inside a using block, so the phone is
 * disposed when the test ends.
 */
using Xunit;

namespace RalsaVel.Tests
{
    /// <summary>
    /// The app's start on an empty phone, and logging in without a server.
    /// </summary>
    public class StartTests
    {
        // Nothing listens on a port that was free a moment ago.
        static string NoServer => $"http://127.0.0.1:{Repo.FreePort()}/";

        [Fact]
        public void StartShowsTheLoginPage()
        {
            using (var phone = new Phone(NoServer))
            {
                var screen = phone.Screen();
                Assert.Contains("[LoginPage]", screen);
                Assert.Contains("Hi! Please enter your email and password!", screen);
                Assert.Contains("entry Email: (placeholder Email)", screen);
                Assert.Contains("entry Password: (placeholder Password)", screen);
                Assert.Contains("button: Submit", screen);
                Assert.Contains("button: Forgot your password?", screen);
                Assert.Contains("button: Contact Us", screen);
            }
        }

        [Fact]
        public void LoginWithAnEmptyFieldAsksForBoth()
        {
            using (var phone = new Phone(NoServer))
            {
                // Only the email is typed, so a single empty field is enough to get the message
                // that asks for both.
                phone.Do("type Email tech@example.com").Do("tap Submit");
                phone.Expect("label: Please enter your email and password!");
            }
        }

        [Fact]
        public void LoginWithoutServerOrNetworkSaysSo()
        {
            using (var phone = new Phone(NoServer))
            {
                phone.Do("type Email tech@example.com").Do("type Password survey123").Do("tap Submit");
                phone.Expect("label: Error connecting. Please check your internet connection and try again.");
                // While the network is on, the failure comes from the unreachable server; after
                // offline the app reports the missing connection instead.
                phone.Do("offline").Do("tap Submit");
                phone.Expect("label: Please connect to the internet and try again.");
            }
        }
    }
}
