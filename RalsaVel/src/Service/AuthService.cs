/*
 * Authenticates a user against a web service and fetches account data over HTTP. A lazily created
 * single instance exposes token retrieval. The parameterless overload reads stored credentials
 * from the local SQLite store and passes them to the email/password overload. That overload posts
 * the credentials as JSON and either returns the access token or throws one of two nested
 * exception types. An authentication failure on the parameterless path forces a fresh login before
 * the exception is rethrown. A name lookup sends a bearer token, and a static password request
 * maps HTTP status codes to a result enum.
 */
using RalsaVel.Models;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace RalsaVel.Service
{
    public class AuthService
    {
        private static AuthService authService;

        private AuthService()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same instance on every later
        /// call.
        /// </summary>
        public static AuthService GetInstance()
        {
            if (authService == null)
            {
                authService = new AuthService();
            }
            return authService;
        }

        public async Task<string> GetAuthTokenAsync()
        {
            try
            {
                // Only AuthFailedException from this call triggers a forced login; a
                // ConnectionException propagates to the caller without one.
                user user = AppSingleton.Instance.SQLiteDB.GetUser();
                return await GetAuthTokenAsync(user.email, user.password);
            }
            catch (AuthFailedException ex)
            {
                // The login is forced before the rethrow, so the caller still receives the failure
                // after the app has moved to login.
                App.Instance.ForceLogin();
                throw ex;
            }
        }

        public async Task<string> GetAuthTokenAsync(string email, string password)
        {
            try
            {
                // Checks connectivity first, so an offline device gets the friendly
                // ConnectionException without attempting a request.
                if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    throw new ConnectionException("Please connect to the internet and try again.");
                }

                // The client, its handler and the response are disposed when the call returns.
                using HttpClient httpclient = new HttpClient(new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
                });
                // A request that exceeds 30 seconds throws a non-Connection exception, which the
                // general handler below logs and turns into a ConnectionException.
                httpclient.Timeout = TimeSpan.FromSeconds(30);

                var authParams = new PostAuthenticateParams()
                {
                    email = email,
                    password = password
                };

                string jsonData = JsonConvert.SerializeObject(authParams);
                var builder = new UriBuilder(WebServiceConstants.URL + "api/accounts/PostAuthenticate");
                using var response = await httpclient.PostAsync(builder.Uri, new StringContent(jsonData, Encoding.UTF8, "application/json"));

                // A 2xx reply with success false becomes AuthFailedException carrying the server's
                // message, while a non-2xx reply, such as 401, is reported as a connection error.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    AuthenticateUserResult authenticateUserResult =  JsonConvert.DeserializeObject<AuthenticateUserResult>(content);

                    if (authenticateUserResult.success)
                    {
                        return authenticateUserResult.access_token;
                    }

                    throw new AuthFailedException(authenticateUserResult.message);
                }

                throw new ConnectionException("Error connecting. Please check your internet connection and try again.");
            }
            catch (ConnectionException ex)
            {
                // This handler and the next rethrow the two known types so the general handler
                // below neither logs them nor replaces their messages.
                throw ex;
            }
            catch (AuthFailedException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a timeout or unreadable JSON, is logged and then
                // reported to the caller as a ConnectionException.
                await IAppSingleton.CreateLog(nameof(GetAuthTokenAsync), ex.ToString(), ex.StackTrace);
                throw new ConnectionException("Error connecting. Please check your internet connection and try again.");
            }
        }

        public async Task<NameParts> GetNameForEmail(string token, string email)
        {
            // The client, its handler and the response are disposed when the call returns.
            using HttpClient client = new HttpClient(new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
            });

            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            // The [UNAME] placeholder in the method path is replaced by the email exactly as
            // given, without escaping.
            var builder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_NAME_FOR_USER.Replace("[UNAME]", email));
            using var response = await client.GetAsync(builder.Uri);

            // The body is deserialized whatever the status code, so the returned object reflects
            // whatever JSON the server sent.
            var content = await response.Content.ReadAsStringAsync();
            var nameParts = JsonConvert.DeserializeObject<NameParts>(content);
            return nameParts;
        }

        public static async Task<RequestPasswordResultType> RequestPassword(string email)
        {
            try
            {
                // The email is escaped for the query string, and a null email is sent as an empty
                // value.
                var builder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_REQUEST_PASSWORD + "?email=" + Uri.EscapeDataString(email ?? string.Empty));
                using HttpClient client = new HttpClient(new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
                });
                using var response = await client.GetAsync(builder.Uri);

                // Only 200 counts as success and 401 means the email is unknown; any other status,
                // or any exception, yields ERROR.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return RequestPasswordResultType.SUCCESS;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return RequestPasswordResultType.EMAIL_NOT_FOUND;
                }
                else
                {
                    return RequestPasswordResultType.ERROR;
                }
            }
            catch (Exception)
            {
                return RequestPasswordResultType.ERROR;
            }
        }

        public class ConnectionException : Exception
        {
            public ConnectionException()
            {
            }

            public ConnectionException(string message)
                : base(message)
            {
            }
        }

        public class AuthFailedException : Exception
        {
            public AuthFailedException()
            {
            }

            public AuthFailedException(string message)
                : base(message)
            {
            }
        }

        private class GetAuthTokenResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public int expires_in { get; set; }
        }

        /// <summary>
        /// The success flag decides whether the caller uses access_token or raises an error with
        /// message.
        /// </summary>
        public class AuthenticateUserResult
        {
            public bool success { get; set; }
            public string access_token { get; set; }
            public string message { get; set; }
        }

        public class NameParts
        {
            public string firstName { get; set; }
            public string lastName { get; set; }
        }

        /// <summary>
        /// Values start at 1, so the default 0 matches no named result.
        /// </summary>
        public enum RequestPasswordResultType
        {
            SUCCESS = 1,
            EMAIL_NOT_FOUND = 2,
            ERROR = 3
        }
    }
}
