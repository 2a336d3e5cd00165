using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using Xamarin.Forms;

namespace RalsaVel.Droid
{
    /// <summary>
    /// The Android service that sends the pending uploads; AppSingleton.StartAndroidUploadService
    /// starts it unless it is running. It posts each finished visit survey and support email zip
    /// to the web service, hands each new asset to UploadNewAssetService, and stops itself once a
    /// pass finds nothing it has not tried. A failed upload stays pending for the next start; a
    /// sent zip stays on the phone.
    /// </summary>
    [Service]
    public class UploadService : Android.App.Service
    {
        private const string CONNECTION_ERROR = "Unable to connect to the web service. This upload will automatically start when a connection to the server can be established. Error: ";

        /// <summary>
        /// True from the service's creation until it is destroyed after stopping itself.
        /// </summary>
        private static bool running;

        /// <summary>
        /// True while the uploads run, so a second start command does not start them twice.
        /// </summary>
        private bool uploading;

        public static bool IsRunning(Context context)
        {
            return running;
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override void OnCreate()
        {
            base.OnCreate();
            running = true;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (uploading)
            {
                return StartCommandResult.NotSticky;
            }

            uploading = true;

            // Runs off the main thread so OnStartCommand returns at once.
            Task.Run(async () =>
            {
                // Each uuid is tried once per run; the passes repeat so that items finished while
                // the service runs (its start is then skipped) are sent before it stops.
                var tried = new HashSet<string>();
                try
                {
                    while (await UploadPendingAsync(tried))
                    {
                    }
                }
                catch (Exception e)
                {
                    // Logged rather than thrown, so the service still stops and the next start
                    // runs the uploads again.
                    await IAppSingleton.CreateLog("UploadService", e.ToString(), e.StackTrace);
                }

                AppSingleton.UpdateBadgeNumber();

                StopSelf();
            });

            // NotSticky means Android does not restart a killed service; the next StartUploads
            // starts it again.
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy()
        {
            running = false;
            base.OnDestroy();
        }

        /// <summary>
        /// One pass over the pending new assets, visit surveys and support emails not yet in
        /// <paramref name="tried"/>. Returns whether it found any.
        /// </summary>
        private async Task<bool> UploadPendingAsync(HashSet<string> tried)
        {
            var found = false;
            var repo = new SQLiteRepository(FileAccessHelper.GetDatabasePath());

            // New assets first: handing them to their service is immediate, so they do not wait
            // behind the surveys.
            List<new_asset> assets;
            lock (SQLiteRepository.DbLockObject)
            {
                assets = repo.conn.Table<new_asset>()
                    .Where(c => c.create_time > 0 && c.ws_sync_on == null && c.zip_path != null)
                    .ToList();
            }
            foreach (var na in assets)
            {
                if (!tried.Add(na.uuid))
                {
                    continue;
                }
                found = true;
                Device.BeginInvokeOnMainThread(() => App.Instance.NotifyNewAssetUploadBegan(na.uuid, na));
                try
                {
                    var token = await AuthService.GetInstance().GetAuthTokenAsync();
                    var assetIntent = new Intent(this, typeof(UploadNewAssetService));
                    assetIntent.PutExtra("uuid", na.uuid);
                    assetIntent.PutExtra("zip_path", na.zip_path);
                    assetIntent.PutExtra("access_token", token);
                    StartService(assetIntent);
                }
                catch (Exception ex)
                {
                    Device.BeginInvokeOnMainThread(() => App.Instance.NotifyNewAssetUploadCompletedWithError(na.uuid, CONNECTION_ERROR + ex.Message));
                }
            }

            foreach (var survey in await AppSingleton.GetSurveysToUploadAsync())
            {
                if (!tried.Add(survey.uuid))
                {
                    continue;
                }
                found = true;
                try
                {
                    // A missing zip counts as sent, as in UploadNewAssetService.
                    if (File.Exists(survey.zip_path))
                    {
                        await PostZipAsync("UploadVisitSurveyZip?ralsavel_visit_survey_uuid=" + survey.uuid, survey.zip_path,
                            (bytesSent, totalBytesSent, totalBytesExpectedToSend) => Device.BeginInvokeOnMainThread(() =>
                                App.Instance.NotifySurveyBytesSent(survey.uuid, bytesSent, totalBytesSent, totalBytesExpectedToSend)));
                    }

                    ralsavel_visit_survey row;
                    lock (SQLiteRepository.DbLockObject)
                        row = repo.conn.Table<ralsavel_visit_survey>().Where(c => c.uuid == survey.uuid).First();
                    row.ws_end_ts = DateTimeUtil.GetMillisSinceEpoch();
                    repo.conn.UpdateSafe(row);

                    Device.BeginInvokeOnMainThread(() => App.Instance.NotifySurveyUploadCompleted(survey.uuid));
                }
                catch (Exception ex)
                {
                    // ws_end_ts stays null, so the survey is sent on the next start.
                    Device.BeginInvokeOnMainThread(() => App.Instance.NotifySurveyUploadCompletedWithError(survey.uuid, CONNECTION_ERROR + ex.Message));
                }
            }

            List<support_email> emails;
            lock (SQLiteRepository.DbLockObject)
            {
                emails = repo.conn.Table<support_email>()
                    .Where(c => c.ws_end_ts == null && c.zip_path != null)
                    .ToList();
            }
            foreach (var se in emails)
            {
                if (!tried.Add(se.uuid))
                {
                    continue;
                }
                found = true;
                Device.BeginInvokeOnMainThread(() => App.Instance.NotifySupportEmailUploadBegan(se.uuid, se));
                try
                {
                    if (File.Exists(se.zip_path))
                    {
                        await PostZipAsync("UploadSupportEmailZip?support_email_uuid=" + se.uuid, se.zip_path,
                            (bytesSent, totalBytesSent, totalBytesExpectedToSend) => Device.BeginInvokeOnMainThread(() =>
                                App.Instance.NotifySupportEmailBytesSent(se.uuid, bytesSent, totalBytesSent, totalBytesExpectedToSend)));
                    }

                    support_email row;
                    lock (SQLiteRepository.DbLockObject)
                        row = repo.conn.Table<support_email>().Where(c => c.uuid == se.uuid).First();
                    row.ws_end_ts = DateTimeUtil.GetMillisSinceEpoch();
                    repo.conn.UpdateSafe(row);

                    Device.BeginInvokeOnMainThread(() => App.Instance.NotifySupportEmailUploadCompleted(se.uuid));
                }
                catch (Exception ex)
                {
                    Device.BeginInvokeOnMainThread(() => App.Instance.NotifySupportEmailUploadCompletedWithError(se.uuid, CONNECTION_ERROR + ex.Message));
                }
            }

            return found;
        }

        /// <summary>
        /// Posts the zip as the raw body of api/visits/<paramref name="method"/> with the user's
        /// token, reporting the bytes as they are written; throws unless the server accepts it.
        /// </summary>
        private static async Task PostZipAsync(string method, string zip_path, Action<long, long, long> bytesSent)
        {
            var token = await AuthService.GetInstance().GetAuthTokenAsync();
            var bytes = File.ReadAllBytes(zip_path);

            using (var httpClient = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            }))
            {
                httpClient.BaseAddress = new Uri(WebServiceConstants.URL + "api/visits/");
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, method);
                httpRequestMessage.Content = new ZipContent(bytes, bytesSent);
                var response = await httpClient.SendAsync(httpRequestMessage);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("The server answered " + (int)response.StatusCode + " " + response.ReasonPhrase + ".");
                }
            }
        }

        /// <summary>
        /// A raw body (no content type) written in chunks, reporting each one as
        /// (bytes sent, total bytes sent, total bytes expected).
        /// </summary>
        private class ZipContent : HttpContent
        {
            private const int CHUNK_SIZE = 64 * 1024;

            private readonly byte[] bytes;
            private readonly Action<long, long, long> bytesSent;

            public ZipContent(byte[] bytes, Action<long, long, long> bytesSent)
            {
                this.bytes = bytes;
                this.bytesSent = bytesSent;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                for (var offset = 0; offset < bytes.Length; offset += CHUNK_SIZE)
                {
                    var count = Math.Min(CHUNK_SIZE, bytes.Length - offset);
                    await stream.WriteAsync(bytes, offset, count);
                    bytesSent(count, offset + count, bytes.Length);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = bytes.Length;
                return true;
            }
        }
    }
}
