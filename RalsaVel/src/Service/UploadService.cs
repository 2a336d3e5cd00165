/*
 * Starts pending uploads and posts answer and coordinate adjustments to the web service.
 * StartUploads switches on Device.RuntimePlatform. On Android it reads finished, uncancelled visit
 * surveys from SQLite under the shared lock, raises a began notification for each, then starts the
 * Android upload service. On iOS it runs three passes in turn over surveys, new assets and support
 * emails, stamping rows whose zip file is gone and sending the rest, each paired with an auth
 * token, over MessagingCenter. The three adjustment methods post JSON with a bearer token and
 * return true only when the response body reads "true"; other platforms take no branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Text;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Util;

namespace RalsaVel.Service
{
    /// <summary>
    /// Holds only static members; the one state it touches is shared, through
    /// SQLiteRepository.DbLockObject and the AppSingleton and App instances.
    /// </summary>
    public class UploadService
    {
        /// <summary>
        /// A survey is pending when it is not cancelled, has no ws_end_ts, has a positive
        /// end_datetime and has a zip_path; both platform branches use this same filter.
        /// </summary>
        public static async Task StartUploads()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    try
                    {
                        IEnumerable<ralsavel_visit_survey> surveyList = null;
                                // ToList runs inside the lock so the query executes while the lock
                                // is held; a deferred query would run only when enumerated, after
                                // the lock was released.
                                lock (SQLiteRepository.DbLockObject)
                                {
                                    surveyList = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey>()
                                        .Where(c => c.is_cancelled == false && 
                                                                             c.ws_end_ts == null && c.end_datetime > 0 &&
                                                                             c.zip_path != null)
                                        .ToList();
                                }
                                
                                if(surveyList != null)
                                {
                                    foreach (var survey in surveyList)
                                    {
                                        // The Android branch does not check that the zip file
                                        // exists before notifying; each pending survey is
                                        // announced, and the upload itself is left to the started
                                        // service.
                                        App.Instance.NotifySurveyUploadBegan(survey.uuid, survey);
                                    }
                                }

                        // On Android the badge is refreshed after the began notifications and
                        // before the service starts; the iOS branch refreshes it before querying.
                        AppSingleton.Instance.UpdateBadgeNumber(null);

                        // The break sits inside the try so a successful start leaves the switch;
                        // the catch breaks too, so either path ends the Android case.
                        await AppSingleton.Instance.StartAndroidUploadService();
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any exception on Android ends the call, possibly before the upload
                        // service is started; it is logged.
                        await IAppSingleton.CreateLog(nameof(StartUploads), ex.ToString(), ex.StackTrace);
                        break;
                    }

                case Device.iOS:
                    // The three Task.Run passes are awaited one after another, so surveys, then
                    // new assets, then support emails are processed in that order. Each pass has
                    // its own outer try/catch, so a failure in one is logged and the next pass
                    // still runs.
                    await Task.Run(async () =>
                    {
                        //-----------------------------ralsavelvisitsurvey upload-----------------------------
                        try
                        {
                            AppSingleton.Instance.UpdateBadgeNumber(null);
                            
                            IEnumerable<ralsavel_visit_survey> surveyList = null;
                                    // Only the query runs under the lock; the loop below,
                                    // including the UpdateSafe calls, runs after the lock is
                                    // released.
                                    lock (SQLiteRepository.DbLockObject)
                                    {
                                        surveyList = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey>()
                                            .Where(c => c.is_cancelled == false && 
                                                                                 c.ws_end_ts == null && c.end_datetime > 0 &&
                                                                                 c.zip_path != null)
                                            .ToList();
                                    }
                                   
                                    
                                    
                            // surveyList comes from ToList, which returns a list, possibly empty,
                            // so an empty table just skips the loop.
                            foreach (var survey in surveyList)
                            {
                                // A survey whose zip is gone gets ws_end_ts set to the current
                                // epoch milliseconds, so it no longer matches the pending filter
                                // and is not picked up on later calls.
                                if (AppSingleton.Instance.FileExists(survey.zip_path) == false)
                                {
                                    survey.ws_end_ts = DateTimeUtil.GetMillisSinceEpoch();
                                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(survey);
                                }
                                else
                                {
                                    // Notify user upload of survey has begun
                                    App.Instance.NotifySurveyUploadBegan(survey.uuid, survey);
                                    // The inner try keeps a token or send failure local to one
                                    // survey: it is reported through the error notification and
                                    // the loop moves on to the next survey.
                                    try
                                    {
                                        var token = await AuthService.GetInstance().GetAuthTokenAsync();
                                        var surveyWithToken = new ralsavel_visit_survey_with_token
                                            { survey = survey, access_token = token };
                                        // Subscribers registered for "Upload" with
                                        // ralsavel_visit_survey_with_token receive the survey and
                                        // token. This method does not set ws_end_ts for sent
                                        // surveys, so they keep matching the filter until that
                                        // field is set.
                                        MessagingCenter.Send(surveyWithToken, "Upload");
                                    }
                                    catch (Exception ex)
                                    {
                                        // The message ends with the whole exception text from
                                        // ex.ToString(), not only its message.
                                        App.Instance.NotifySurveyUploadCompletedWithError(survey.uuid,
                                            "Unable to connect to the web service. This upload will automatically start when a connection to the server can be established. Error: " +
                                            ex);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            await IAppSingleton.CreateLog(nameof(StartUploads), ex.ToString(), ex.StackTrace);
                        }
                        //-----------------------------ralsavelvisitsurvey upload-----------------------------
                    });

                    // New assets are pending when create_time is positive, ws_sync_on is null and
                    // zip_path is set; here ws_sync_on, not ws_end_ts, marks a row as done.
                    await Task.Run(async () =>
                    {
                        //-----------------------------newasset upload-----------------------------
                            try
                            {
                                IEnumerable<new_asset> data = null;
                                lock (SQLiteRepository.DbLockObject)
                                {
                                    data = AppSingleton.Instance.SQLiteDB.conn.Table<new_asset>()
                                    .Where(c => c.create_time > 0 && 
                                                                    c.ws_sync_on == null &&
                                                                    c.zip_path != null)
                                    .ToList();
                                }

                                foreach (var na in data)
                                {
                                    if (AppSingleton.Instance.FileExists(na.zip_path) == false)
                                    {
                                        // As with surveys, a missing zip is stamped with the
                                        // current time so the asset drops out of later queries,
                                        // and continue skips the notification and send.
                                        na.ws_sync_on = DateTimeUtil.GetMillisSinceEpoch();
                                        AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(na);
                                        continue;
                                    }

                                    // Notify user upload of new asset has begun
                                    App.Instance.NotifyNewAssetUploadBegan(na.uuid, na);

                                    try
                                    {
                                        var token = await AuthService.GetInstance().GetAuthTokenAsync();
                                        var assetWithToken = new new_asset_with_token() { asset = na, access_token = token };
                                        // The message name "UploadNewAsset" and the
                                        // new_asset_with_token type together pick the subscriber
                                        // that handles assets.
                                        MessagingCenter.Send(assetWithToken, "UploadNewAsset");
                                    }
                                    catch (Exception ex)
                                    {
                                        App.Instance.NotifyNewAssetUploadCompletedWithError(na.uuid,
                                           "Unable to connect to the web service. This upload will automatically start when a connection to the server can be established. Error: " +
                                            ex);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                await IAppSingleton.CreateLog(nameof(StartUploads), ex.ToString(), ex.StackTrace);
                            }

                        //-----------------------------newasset upload-----------------------------
                    });

                    //-----------------------------supportemail upload start-----------------------------
                    await Task.Run(async () =>
                    {
                        try
                        {
                            // Support emails have no cancel or completion-time condition: any row
                            // with no ws_end_ts and a zip_path counts as pending.
                            IEnumerable<support_email> data = null;
                                lock (SQLiteRepository.DbLockObject)
                                {
                                    data = AppSingleton.Instance.SQLiteDB.conn.Table<support_email>()
                                        .Where(c => c.ws_end_ts == null && c.zip_path != null)
                                        .ToList();
                                }

                            foreach (var se in data)
                            {
                                if (AppSingleton.Instance.FileExists(se.zip_path) == false)
                                {
                                    // A missing zip marks the email done with the current epoch
                                    // milliseconds and skips to the next row.
                                    se.ws_end_ts = DateTimeUtil.GetMillisSinceEpoch();
                                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(se);
                                    continue;
                                }

                                App.Instance.NotifySupportEmailUploadBegan(se.uuid, se);
                                try
                                {
                                    var token = await AuthService.GetInstance().GetAuthTokenAsync();
                                    var emailWithToken = new support_email_with_token
                                        { se = se, access_token = token };
                                    // Sent under "UploadSupportEmail" with
                                    // support_email_with_token; the email stays pending here until
                                    // its ws_end_ts is set.
                                    MessagingCenter.Send(emailWithToken, "UploadSupportEmail");
                                }
                                catch (Exception ex)
                                {
                                    App.Instance.NotifySupportEmailUploadCompletedWithError(se.uuid,
                                        "Unable to connect to the web service. This upload will automatically start when a connection to the server can be established. Error: " +
                                        ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            await IAppSingleton.CreateLog(nameof(StartUploads), ex.ToString(), ex.StackTrace);
                        }
                    });
                    //-----------------------------supportemail upload start-----------------------------

                    break;
            }
        }

        #region adjustments 
        /// <summary>
        /// Posts an adjusted answer and optional image for the survey answer identified by uuid.
        /// Returns true only when the server body is "true"; every other outcome, including
        /// exceptions, yields false.
        /// </summary>
        public static async Task<bool> AdjustAnswer(Guid uuid, string answerString, string base64Image, int? adjustedPhotoOrientation, string adjustedPlatform)
        {
            try
            {
                // The token is fetched first; if this throws, the catch returns false before any
                // request is made.
                var token = await AuthService.GetInstance().GetAuthTokenAsync();
                // The handler decompresses gzip or deflate responses so the body can be read as
                // plain text below.
                var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip };
                // The client, its handler and the response are disposed when the call returns.
                using var client = new HttpClient(handler);
                // A fresh client per call means this header is added once and never stacks across
                // calls.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                // A request that runs past 30 seconds throws, which the catch turns into false.
                client.Timeout = TimeSpan.FromSeconds(30);
                // adjustedOn is stamped with the current epoch milliseconds when the body is
                // built, so it records the call time, not the server's receipt time.
                string jsonData = JsonConvert.SerializeObject(new Models.AdjustAnswerParams()
                {
                    uuid = uuid,
                    adjustedOn = DateTimeUtil.GetMillisSinceEpoch(),
                    answerString = answerString,
                    base64Image = base64Image,
                    adjustedPhotoOrientation = adjustedPhotoOrientation,
                    adjustedPlatform = adjustedPlatform
                });

                // The path is appended with no separator, so WebServiceConstants.URL must end in a
                // slash for the endpoint path to form.
                var uriBuilder = new UriBuilder(WebServiceConstants.URL + @"api/visits/AdjustVisitSurveyAnswer");

                using HttpResponseMessage response = await client.PostAsync(uriBuilder.Uri, new StringContent(jsonData, Encoding.UTF8, "application/json"));

                // The HTTP status code is not checked; only the body decides. A body of True or
                // TRUE returns true, while a JSON-quoted "true" with its quotes, an empty body or
                // an error page returns false.
                string resultData = await response.Content.ReadAsStringAsync();
                if (resultData.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The exception is discarded, not logged, so callers see a failed call only as
                // false.
                return false;
            }
        }

        /// <summary>
        /// Sends only new coordinates for the answer identified by uuid, following the same token,
        /// client, post and body-check steps as AdjustAnswer.
        /// </summary>
        public static async Task<bool> AdjustCoordinatesForAnswer(Guid uuid, decimal lat, decimal lon)
        {
            try
            {
                // A token failure here also ends in false through the catch.
                var token = await AuthService.GetInstance().GetAuthTokenAsync();
                var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip };
                // The client, its handler and the response are disposed when the call returns.
                using var client = new HttpClient(handler);
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                client.Timeout = TimeSpan.FromSeconds(30);
                // The decimals lat and lon are serialized as adjustedLat and adjustedLon, with
                // adjustedOn set to the current epoch milliseconds.
                string jsonData = JsonConvert.SerializeObject(new Models.AdjustCoordinatesParams()
                {
                    uuid = uuid,
                    adjustedOn = DateTimeUtil.GetMillisSinceEpoch(),
                    adjustedLat = lat,
                    adjustedLon = lon
                });

                // Same slash precondition on WebServiceConstants.URL as the other endpoints.
                var uriBuilder = new UriBuilder(WebServiceConstants.URL + @"api/visits/AdjustVisitSurveyAnswerCoordinates");

                using HttpResponseMessage response = await client.PostAsync(uriBuilder.Uri, new StringContent(jsonData, Encoding.UTF8, "application/json"));

                // As in AdjustAnswer, a body equal to "true" ignoring case is the only success,
                // whatever the status code.
                string resultData = await response.Content.ReadAsStringAsync();
                if (resultData.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and serialization errors all return false without
                // logging.
                return false;
            }
        }

        /// <summary>
        /// Combines both adjustments in one request, so the answer and coordinates reach the server
        /// together and succeed or fail as one call.
        /// </summary>
        public static async Task<bool> AdjustVisitSurveyAnswerAndCoordinates(Guid uuid, decimal lat, decimal lon, string answerString, string base64Image, int? adjustedPhotoOrientation, string adjustedPlatform)
        {
            try
            {
                var token = await AuthService.GetInstance().GetAuthTokenAsync();
                var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip };
                // The client, its handler and the response are disposed when the call returns.
                using var client = new HttpClient(handler);
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                client.Timeout = TimeSpan.FromSeconds(30);
                // The body carries every field of the two single-purpose requests under the same
                // names, plus one shared adjustedOn timestamp.
                string jsonData = JsonConvert.SerializeObject(new Models.AdjustAnswerAndCoordinatesParams()
                {
                    uuid = uuid,
                    adjustedOn = DateTimeUtil.GetMillisSinceEpoch(),
                    adjustedLat = lat,
                    adjustedLon = lon,
                    answerString = answerString,
                    base64Image = base64Image,
                    adjustedPhotoOrientation = adjustedPhotoOrientation,
                    adjustedPlatform = adjustedPlatform
                });

                var uriBuilder = new UriBuilder(WebServiceConstants.URL + @"api/visits/AdjustVisitSurveyAnswerAndCoordinates");

                using HttpResponseMessage response = await client.PostAsync(uriBuilder.Uri, new StringContent(jsonData, Encoding.UTF8, "application/json"));

                // Success again means a body of "true" ignoring case; a 200 response with any
                // other body returns false.
                string resultData = await response.Content.ReadAsStringAsync();
                if (resultData.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception yields false, so a caller cannot tell a rejected adjustment from a
                // failed connection.
                return false;
            }
        }
        #endregion
    }
}
