/*
 * Uploads a zipped new asset to the web service in the background and retries once a minute until
 * the server accepts it. Each start command carries a uuid, a zip path and an access token, and a
 * static list of uuids in flight keeps one uuid from uploading twice at once. When the upload
 * succeeds, or the zip is already gone, the zip is deleted and the new_asset row gets ws_sync_on
 * stamped in epoch milliseconds. The app is then notified, the uuid leaves the list, and the
 * service stops itself.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using Plugin.Connectivity;

namespace RalsaVel.Droid
{
    [Service]
    public class UploadNewAssetService : Android.App.Service
    {
        /// <summary>
        /// Static, so it is shared by every start command and outlives any one service instance;
        /// every access locks on the list itself.
        /// </summary>
        public static List<string> uploadingNewAssetUUIDs = new List<string>();
        
        /// <summary>
        /// Returning null means the service can only be started, never bound.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            var uuid = intent.GetStringExtra("uuid");
            var zip_path = intent.GetStringExtra("zip_path");
            var access_token = intent.GetStringExtra("access_token");

            // A uuid that is already uploading is not started a second time; its running upload
            // stops the service when it ends. The list is locked, as the uploads change it from
            // other threads.
            lock (uploadingNewAssetUUIDs)
            {
                if (uploadingNewAssetUUIDs.Contains(uuid))
                {
                    return StartCommandResult.NotSticky;
                }

                uploadingNewAssetUUIDs.Add(uuid);
            }

            // The upload runs on a pool thread, so OnStartCommand returns at once.
            Task.Run(async () =>
            {
                var finished = false;

                do
                {
                    try
                    {
                        // A missing zip is taken as already uploaded, for example deleted by an
                        // earlier successful run, so the row is stamped and the service finishes
                        // without a request.
                        if (!System.IO.File.Exists(zip_path))
                        {
                            try
                            {
                                var repo = new SQLiteRepository(FileAccessHelper.GetDatabasePath());
                                new_asset asset = null;
                                // First throws if no row matches the uuid; the empty catch
                                // swallows that, so the notification below still fires.
                                lock (SQLiteRepository.DbLockObject)
                                    asset = repo.conn.Table<new_asset>().Where(c => c.uuid == uuid).First();
                                asset.ws_sync_on = DateTimeUtil.GetMillisSinceEpoch();
                                repo.conn.UpdateSafe(asset);
                            }
                            catch (Exception)
                            {

                            }

                            App.Instance.NotifyNewAssetUploadCompleted(uuid);

                            lock (uploadingNewAssetUUIDs)
                                uploadingNewAssetUUIDs.Remove(uuid);

                            StopSelf();

                            return;
                        }

                        // When offline, the throw jumps to the catch and the one-minute wait,
                        // without reading the file.
                        if (!CrossConnectivity.Current.IsConnected) throw new Exception();

                        var bytes = System.IO.File.ReadAllBytes(zip_path);

                        // The client, its handler and the response are disposed after each attempt.
                        using HttpClient httpClient = new HttpClient(new HttpClientHandler
                        {
                            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                        });

                        httpClient.BaseAddress = new Uri(WebServiceConstants.URL + "api/visits/");
                        var byteArrayContent = new ByteArrayContent(bytes);
                        httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + access_token);
                        // The relative path is resolved against BaseAddress, so the request goes
                        // to the visits API with the uuid in the query string.
                        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "UploadNewAssetZip?new_asset_uuid=" + uuid);
                        httpRequestMessage.Content = byteArrayContent;
                        // Result blocks this pool thread until the response arrives.
                        using var response = httpClient.SendAsync(httpRequestMessage).Result;
                        // An error status, such as a refused upload, waits a minute like any other
                        // failure.
                        if (response.IsSuccessStatusCode)
                            finished = true;
                        else
                            throw new Exception();
                    }
                    catch (Exception e)
                    {
                        // Waits 60000 ms (one minute) after any failure; the loop then checks the
                        // file again, so a zip removed in the meantime ends the upload through the
                        // branch above.
                        await Task.Delay(60000);
                    }
                } while (!finished);

                try
                {
                    // Deleting the zip after a success makes a later start for this uuid take the
                    // missing-file path.
                    System.IO.File.Delete(zip_path);

                    var repo = new SQLiteRepository(FileAccessHelper.GetDatabasePath());
                    new_asset asset = null;
                    lock (SQLiteRepository.DbLockObject)
                        asset = repo.conn.Table<new_asset>().Where(c => c.uuid == uuid).First();
                    asset.ws_sync_on = DateTimeUtil.GetMillisSinceEpoch();
                    repo.conn.UpdateSafe(asset);
                }
                catch (Exception)
                {

                }

                // Runs even if the delete or the database update failed, since that catch swallows
                // every error.
                App.Instance.NotifyNewAssetUploadCompleted(uuid);

                lock (uploadingNewAssetUUIDs)
                    uploadingNewAssetUUIDs.Remove(uuid);

                StopSelf();
            });

            // NotSticky means Android does not recreate the service if it is killed, so an upload
            // that is cut off resumes only when the service is started again.
            return StartCommandResult.NotSticky;
        }
    }
}
