/*
 * Pulls reference data from the web service into the local SQLite database and offers one-off
 * download calls that return server data without storing it. SyncAllAsync runs three steps in
 * order: the survey sync, then the PO sync, then one of two asset-relationship syncs chosen by
 * AppSingleton.Instance.AppMode. It reports coarse percentages through its own events, while each
 * step posts row-by-row text on the MessagingCenter "UploadProgress" channel. Each incremental
 * sync reads a stored millisecond stamp from LastSyncTimeUtil, asks the server for rows changed
 * since then, upserts or deletes locally, and may save a newer stamp taken from the largest
 * last_mod_on_ms it saw. The survey and PO syncs also compare full id lists from the server with
 * local ids, to catch additions and removals that a timestamp query does not return. All database
 * work goes through the shared AppSingleton.Instance.SQLiteDB.conn, and the Table and Query calls
 * are wrapped in a lock on SQLiteRepository.DbLockObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Xamarin.Forms;

namespace RalsaVel.Service
{
    /// <summary>
    /// The constructor is private, so GetInstance is the only way to get an object. Handlers
    /// attached to SyncComplete and SyncProgressUpdated on that instance therefore hear every sync
    /// started through it.
    /// </summary>
    public class DownloadService
    {
        /// <summary>
        /// Holds the single instance; it stays null until the first GetInstance call.
        /// </summary>
        private static DownloadService downloadService;
        /// <summary>
        /// Reused by GetAllSurveysAsync to read survey lists straight from the response stream
        /// through a JsonTextReader. The other calls in this class load the whole body into a
        /// string before parsing instead.
        /// </summary>
        private readonly JsonSerializer _serializer = new JsonSerializer();

        /// <summary>
        /// Raised once, at the end of SyncAllAsync, and only after all three sync steps have
        /// returned.
        /// </summary>
        public event EventHandler SyncComplete;
        /// <summary>
        /// Receives the coarse steps from SyncAllAsync through PostProgress. Finer per-row progress
        /// goes out on MessagingCenter instead.
        /// </summary>
        public event SyncProgressUpdatedEventHandler SyncProgressUpdated;

        private int ix = 1;

        /// <summary>
        /// Private, so instances come only from GetInstance.
        /// </summary>
        private DownloadService()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static DownloadService GetInstance()
        {
            if (downloadService == null)
            {
                downloadService = new DownloadService();
            }
            return downloadService;
        }

        /// <summary>
        /// Wraps the event raise so callers need not check for subscribers; with none attached the
        /// call does nothing. Handlers run synchronously on the calling thread before the sync
        /// continues.
        /// </summary>
        private void PostProgress(int progress, string message)
        {
            //if anyone is listening...
            if (SyncProgressUpdated != null)
            {
                //...send progress updates
                SyncProgressUpdated(this, new SyncProgressUpdatedEventArgs()
                {
                    progress = progress,
                    message = message
                });
            }
        }

        //this function will synchronize everything this app needs - surveys, products, etc. Not Answers and Photos.
        public async Task SyncAllAsync()
        {
            //get any new Surveys
            PostProgress(25, "Getting updated checklists…");
            // The steps run strictly one after another, each awaited before the next starts. An
            // exception from any step propagates out of SyncAllAsync, so the later steps are
            // skipped and neither the 100 percent update nor SyncComplete is raised.
            await GetAllSurveysAsync();

            //get any new PO info
            PostProgress(75, "Getting updated POs…");
            await GetAllPOsAsync();

            // The app mode picks the server method and the sync-stamp key. The RalsaVel mode also
            // loads per-location asset property values; the other mode syncs only the project
            // maps, customer group properties and property-value survey mappings.
            if (AppSingleton.Instance.AppMode == AppModeType.RalsaVel)
            {
                await GetSurveyAssetRelationshipsAsync();
            }
            else
            {
                await GetSurveyAssetRelationshipsWithoutAssetsAsync();
            }

            //all done with the sync!
            PostProgress(100, "Done!");

            // Checked for null the same way as PostProgress, so a sync with no listeners still
            // finishes normally.
            if (SyncComplete != null)
            {
                SyncComplete(this, new EventArgs());
            }
        }

        /// <summary>
        /// Brings the local survey, survey_question and survey_question_choice tables in line with
        /// the server in four stages. It deletes surveys the server no longer lists, downloads
        /// surveys changed since the stored "survey" stamp, downloads by id any server surveys the
        /// device has never had, and upserts each survey with its questions and choices. The stored
        /// stamp is then advanced to the largest last_mod_on_ms seen. A network or parse failure
        /// propagates before any survey is upserted, although the deletes of stale surveys may
        /// already have run.
        /// </summary>
        public async Task GetAllSurveysAsync()
        {
            if (ix == 0)
            {
                throw new Exception("test");
            }


            //first, find the max `last_mod_on_ms` time for surveys that exist on the app
            var ts = await LastSyncTimeUtil.GetLastSyncTimeForType("survey");
            // Starts at the stored stamp and can only rise inside the upsert loop, so an empty
            // download saves the same stamp back unchanged.
            var max_ts = ts;

            //we'll also look for any surveys that AREN'T on the app, e.g. because an administrator
            //deleted it and we need it to be deleted here too
            List<survey> localSurveys = null;
            lock (SQLiteRepository.DbLockObject)
            {
                // The whole survey table is read only to learn which ids exist locally.
                localSurveys = AppSingleton.Instance.SQLiteDB.conn.Table<survey>().ToList();
            }
            // Ids of zero or below are dropped here. Such rows are therefore neither deleted nor
            // counted as present when compared with the server list.
            var localIds = localSurveys.Select(c => c.id.Value).Where(c => c > 0).ToList();
            // Ids the server lists but the device lacks. These need an explicit by-id request,
            // because a survey whose last_mod_on_ms is not newer than the stored stamp would not
            // come back from the timestamp request.
            var newSurveys = new List<long>();

            //get the complete list of survey ids from the server
            var all_survey_ids = await GetAllSurveyIdsAsync();

            // Example: local ids {1, 2, 3} and server ids {2, 3, 4} give idsToDelete {1} and
            // newSurveys {4}. With no local surveys at all, every server id counts as new.
            if (localIds.Count > 0)
            {
                //find any surveys that are in localIds but NOT in all_survey_ids
                try
                {
                    //delete any old questions and choices for them...
                    var idsToDelete = localIds.Except(all_survey_ids).ToList();

                    //this is guaranteed to be new
                    newSurveys = all_survey_ids.Except(localIds).ToList();

                    // Each stale survey is removed children first: choices through their question
                    // ids, then questions, then the survey row. This leaves no choice or question
                    // pointing at a parent that is gone.
                    for (var i = 0; i < idsToDelete.Count; i++)
                    {
                        // MessagingCenter's "UploadProgress" channel carries all the row-by-row
                        // progress in this file. For example, 3 stale surveys post "1 out of 3"
                        // through "3 out of 3".
                        MessagingCenter.Instance.Send(new PreloadDataProgress(string.Format("Deleting old survey {0} out of {1}", (i + 1), idsToDelete.Count)), "UploadProgress");

                        var id = idsToDelete[i];
                        // The nested select collects this survey's question ids, so choices are
                        // matched through their question rather than by a survey column.
                        AppSingleton.Instance.SQLiteDB.conn.ExecuteSafe("delete from survey_question_choice where survey_question_id in (select id from survey_question where survey_id = ?)", id);
                        AppSingleton.Instance.SQLiteDB.conn.ExecuteSafe("delete from survey_question where survey_id = ?", id);
                        AppSingleton.Instance.SQLiteDB.conn.ExecuteSafe("delete from survey where id = ?", id);
                    }
                }
                catch (Exception) { }
            }
            else
            {
                // This is the same list object as all_survey_ids, so later Remove calls on
                // newSurveys also shrink that list. Nothing reads all_survey_ids afterwards.
                newSurveys = all_survey_ids;
            }

            //now request all surveys newer than the last timestamp
            string qry = "serverLastSyncTS=" + ts;

            // The token comes from the AuthService singleton and is sent as a Bearer header on
            // both survey requests below, which share one client.
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            // Example: a stored stamp of 5000 gives the query serverLastSyncTS=5000 on the
            // get-all-surveys method.
            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_ALL_SURVEYS);
            uriBuilder.Query = qry;

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            client.Timeout = TimeSpan.FromMinutes(5); //surveys can take quite a while on REALLY slow connections
            // The stored millisecond stamp is turned into a UTC DateTime and then shown in the
            // device's local time in the progress text.
            MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Downloading surveys modified since {0} from the server.", DateTimeUtil.convertMillisToUTCDatetime(ts).ToLocalTime())), "UploadProgress");

            // Filled by the timestamp download, then extended by the by-id download if any ids are
            // still missing.
            List<survey> surveys;
            // The response stream goes straight to Json.NET, so a large survey list is parsed as
            // it is read rather than buffered into one string.
            using (Stream s = await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStreamAsync())
            using (StreamReader sr = new StreamReader(s))
            using (JsonTextReader reader = new JsonTextReader(sr))
            {
                // Builds survey objects along with their nested survey_question and
                // survey_question_choice lists, which the upsert loop walks further down.
                surveys = _serializer.Deserialize<List<survey>>(reader);
            }

            // A JSON null body, or an empty one, makes Deserialize return null. Treating that as
            // an empty list lets the rest of the method run with nothing to upsert.
            if (surveys == null)
            {
                surveys = new List<survey>();
            }

            //remove the ids of surveys already received from newSurveys
            foreach (var s in surveys)
            {
                // Surveys already in the timestamp download are removed from newSurveys, so the
                // by-id request asks only for what is still missing. List.Remove takes out the
                // first match.
                if (newSurveys.Contains(s.id.Value))
                {
                    newSurveys.Remove(s.id.Value);
                }
            }

            // Example: newSurveys [4, 7] gives comDelSurveyIds=4,7. When every new survey already
            // arrived in the timestamp download, no second request is made.
            if (newSurveys.Count > 0)
            {
                //request the minimum number of surveys we need
                qry = "comDelSurveyIds=" + String.Join<long>(',', newSurveys);

                uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_SURVEY_BY_IDS);
                uriBuilder.Query = qry;
                // The count is the number of ids still missing after the timestamp download was
                // subtracted.
                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Retrieving {0} missing surveys from the server.", newSurveys.Count)), "UploadProgress");

                // Reuses the same client, so the Bearer header, the gzip accept header and the
                // five-minute timeout apply here too.
                using (Stream s = await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStreamAsync())
                using (StreamReader sr = new StreamReader(s))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    var responseSurveys = _serializer.Deserialize<List<survey>>(reader);

                    // A null reply adds nothing. Those ids stay absent locally, so the next sync
                    // will list them as new and ask again.
                    if (responseSurveys != null)
                    {
                        // Appended after the timestamp surveys, so the loop below writes them
                        // last.
                        surveys.AddRange(responseSurveys);
                    }
                }
            }


            //now, in a transaction, update all rows
            for (var i = 0; i < surveys.Count; i++)
            {
                // Surveys from both downloads go through the same upsert, each counted in the
                // progress text.
                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Adding new survey {0} out of {1}", (i + 1), surveys.Count)), "UploadProgress");

                var s = surveys[i];

                //now delete any questions that aren't on the server anymore
                var idsToKeep = new List<long>();

                // Each survey gets its own transaction, so a failure rolls back only that survey's
                // rows. Surveys committed earlier in the loop stay saved, and the stamp is not
                // advanced because the rethrown exception leaves the method first.
                AppSingleton.Instance.SQLiteDB.conn.BeginTransaction();
                try
                {
                    // Update-then-insert: UpdateSafe returning 0 means no row had this primary
                    // key, so the row is inserted instead. Questions and choices use the same
                    // pattern.
                    if (AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(s) == 0)
                    {
                        // Reached for surveys new to the device, which includes those fetched by
                        // id.
                        AppSingleton.Instance.SQLiteDB.conn.InsertSafe(s);
                    }

                    //and just (INSERT or IGNORE) + UPDATE
                    foreach (var q in s.survey_question)
                    {
                        // Every question the server sent for this survey is recorded, so the
                        // cleanup after the commit can drop local questions that are not in this
                        // list.
                        idsToKeep.Add(q.id.Value);
                        // Questions are upserted by primary key inside the survey's transaction.
                        if (AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(q) == 0)
                        {
                            AppSingleton.Instance.SQLiteDB.conn.InsertSafe(q);
                        }

                        //sqlite-net auto-Updates each question when you call InsertSafe
                        //so we have to delete the existing choices and reinsert them to make sure the right ones exist
                        AppSingleton.Instance.SQLiteDB.conn.ExecuteSafe("delete from survey_question_choice where survey_question_id = ?", q.id);

                        // The choices are written after the delete above. A choice of this
                        // question therefore finds no row and is inserted; UpdateSafe succeeds
                        // only for a choice id still stored under another question.
                        foreach (var c in q.survey_question_choice)
                        {
                            if (AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(c) == 0)
                            {
                                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(c);
                            }
                        }
                    }

                    // Commit ends the transaction before the question cleanup below, so that
                    // cleanup runs outside it.
                    AppSingleton.Instance.SQLiteDB.conn.Commit();
                }
                catch (Exception)
                {
                    // A failed save is undone, so the shared connection leaves the transaction
                    // and the next sync can begin its own.
                    AppSingleton.Instance.SQLiteDB.conn.Rollback();
                    // The rethrow keeps the original exception for the caller of SyncAllAsync.
                    throw;
                }

                //and delete any questions that don't exist
                List<survey_question> questions = null;
                lock (SQLiteRepository.DbLockObject)
                {
                    // Reads this survey's local questions, including any the server no longer
                    // sends, to compare with idsToKeep.
                    questions = AppSingleton.Instance.SQLiteDB.conn.Table<survey_question>().Where(c => c.survey_id == s.id).ToList();
                }

                // Example: local questions {10, 11, 12} and idsToKeep {10, 12} delete question 11.
                // Its choices are not removed by this step.
                foreach (var q in questions.Select(c => c.id.Value).ToList().Except(idsToKeep).ToList())
                {
                    // Delete<T> removes the row with this primary key.
                    AppSingleton.Instance.SQLiteDB.conn.Delete<survey_question>(q);
                }

                //update the max time
                if (s.last_mod_on_ms > max_ts)
                {
                    // Surveys from both downloads pass through this check, so one fetched by id
                    // can raise the stamp too.
                    max_ts = s.last_mod_on_ms;
                }
            }

            //set the new time stamp
            LastSyncTimeUtil.SetLastSyncTimeForType("survey", max_ts);
            return;
        }

        /// <summary>
        /// Returns every survey id the server holds. GetAllSurveysAsync treats this list as the
        /// authority for which local surveys to delete and which to fetch by id.
        /// </summary>
        public async Task<List<long>> GetAllSurveyIdsAsync()
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            using HttpClient client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_ALL_SURVEY_IDS);

            // The response and the client are both disposed at method end through using
            // declarations.
            using var response = await client.GetAsync(uriBuilder.Uri);
            // IsSuccessStatusCode covers statuses 200 through 299. Any other status, such as a
            // rejected token, becomes the generic checklist message meant for the user.
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<long>>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                throw new Exception("Whoops! Checklists are not available right now. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Fetches past surveys from the server and sorts them with the latest end_datetime first.
        /// Nothing is written to SQLite; the list goes straight back to the caller.
        /// </summary>
        public async Task<List<PastSurvey>> GetPastSurveys()
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            HttpClient client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_PAST_SURVEYS);

            var response = await client.GetAsync(uriBuilder.Uri);
            if (response.IsSuccessStatusCode)
            {
                // OrderByDescending is a stable sort, so surveys with equal end_datetime keep the
                // server's order.
                return JsonConvert.DeserializeObject<List<PastSurvey>>(await response.Content.ReadAsStringAsync())
                                  .OrderByDescending(c => c.end_datetime)
                                  .ToList();
            }
            else
            {
                throw new Exception("Whoops! Checklists are not available right now. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Returns the complete set of PO ids on the server. GetAllPOsAsync compares it with the
        /// local survey_po ids to find rows that were added or removed without showing up in the
        /// timestamp request.
        /// </summary>
        public async Task<List<int>> GetAllSurveyPOIds()
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            HttpClient client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_SURVEY_PO_IDS);

            var response = await client.GetAsync(uriBuilder.Uri);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<int>>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                // A failed status stops GetAllPOsAsync here. By then its timestamp-based changes
                // are already written, but the stamp has not been saved yet.
                throw new Exception("Whoops! Survey POs are not available right now. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Downloads one survey with its answers by uuid and prepares image answers for display.
        /// The uuid goes into the query in the default hyphenated form produced by Guid.ToString.
        /// </summary>
        public async Task<MiniSurvey> GetMiniSurvey(Guid uuid)
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            HttpClient client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_DOWNLOAD_MINI_SURVEY);

            string qry = "surveyUuid=" + uuid.ToString();
            uriBuilder.Query = qry;

            var response = await client.GetAsync(uriBuilder.Uri);
            if (response.IsSuccessStatusCode)
            {
                var miniSurvey = JsonConvert.DeserializeObject<MiniSurvey>(await response.Content.ReadAsStringAsync());
                //the image answer Answer object have a base_64_image property - convert those to 
                //image_source 
                foreach (var answer in miniSurvey.answers)
                {
                    // Answers without base_64_image text are left as they came; those with text
                    // are turned into an image_source through ImageUtil.
                    if (!String.IsNullOrEmpty(answer.base_64_image))
                    {
                        answer.image_source = ImageUtil.ImageSourceFromBase64(answer.base_64_image);
                    }
                }

                return miniSurvey;
            }
            else
            {
                throw new Exception("Whoops! The checklist could not be downloaded. Please check your internet connection and try again.");
            }
        }

        //NOTE: the parameter here is NOT survey_question.id - it is the MINI SURVEY question ID for the SQLite survey_question table
        public async Task<MiniSurveyQuestion> GetMiniSurveyQuestion(long id)
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            // Fetches a single question by passing the given id straight into the id= query
            // parameter, and returns the parsed object without changing it.
            HttpClient client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_SURVEY_QUESTION);

            string qry = "id=" + id.ToString();
            uriBuilder.Query = qry;

            var response = await client.GetAsync(uriBuilder.Uri);
            if (response.IsSuccessStatusCode)
            {
                var miniSurveyQ = JsonConvert.DeserializeObject<MiniSurveyQuestion>(await response.Content.ReadAsStringAsync());

                return miniSurveyQ;
            }
            else
            {
                throw new Exception("Whoops! Unable to get the survey question info. Please check your internet connection and try again.");
            }
        }

        /// <summary>
        /// Returns the raw response body as bytes for the given survey uuid, with no parsing.
        /// </summary>
        public async Task<byte[]> DownloadSurvey(string ralsavel_visit_survey_uuid)
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            HttpClient client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            string qry = "";

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_DOWNLOAD_SURVEY);

            qry += "surveyUuid=" + ralsavel_visit_survey_uuid;
            uriBuilder.Query = qry;

            var response = await client.GetAsync(uriBuilder.Uri);
            if (response.IsSuccessStatusCode)
            {
                // Gzip or deflate bodies have already been decompressed by the handler before
                // these bytes are read.
                return await response.Content.ReadAsByteArrayAsync();
            }
            else
            {
                throw new Exception("Whoops! There was a problem getting the checklist. Please check your internet connection and try again.");
            }
        }


        /// <summary>
        /// Asks the server for the last-surveyed times of the assets at one location and parses the
        /// body as a list. The result is not stored locally.
        /// </summary>
        public async Task<List<v_location_asset_survey_times>> GetLastAssetSurveyTimesForLocationId(int location_id)
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            var handler = new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
            HttpClient client = new HttpClient(handler);
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_LOCATION_ASSET_LAST_SURVEYED_TIMES);

            string qry = "";

            qry += "location_id=" + location_id.ToString();
            uriBuilder.Query = qry;

            // Two awaits sit in one expression: the first gets the response and the second reads
            // its content.
            return JsonConvert.DeserializeObject<List<v_location_asset_survey_times>>(await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync());
        }


        /// <summary>
        /// Builds a filtered request for map points. Each argument left null is omitted from the
        /// query, and with no filters the request asks for all points.
        /// </summary>
        public async Task<List<v_map_dots>> GetAllMapPoints(int? project_id = null, int? order_number = null, int? customer_group_id = null, int? location_no = null, string technician = null, DateTime? range_start = null, DateTime? range_end = null)
        {
            string qry = "";

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_ALL_MAP_POINTS);

            // Each filter is appended with a leading '&', so the checks can run in any order; the
            // first '&' is cut off below.
            if (project_id != null)
            {
                qry += "&project_id=" + project_id.ToString();
            }

            if (order_number != null)
            {
                qry += "&order_number=" + order_number.ToString();
            }

            if (customer_group_id != null)
            {
                qry += "&customer_group_id=" + customer_group_id.ToString();
            }

            if (location_no != null)
            {
                qry += "&location_no=" + location_no.ToString();
            }

            if (technician != null)
            {
                qry += "&technician=" + technician;
            }

            if (range_start != null)
            {
                // The dates are written in the invariant culture, MM/dd/yyyy HH:mm:ss, whatever
                // the device's culture.
                qry += "&range_start=" + range_start.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (range_end != null)
            {
                qry += "&range_end=" + range_end.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Example: project_id 5 and technician "abc" build "&project_id=5&technician=abc",
            // which becomes "project_id=5&technician=abc". With no filters the query is left
            // unset.
            if (!String.IsNullOrEmpty(qry))
            {
                qry = qry.Substring(1);
                uriBuilder.Query = qry;
            }

            var client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });

            return JsonConvert.DeserializeObject<List<v_map_dots>>(await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Syncs the survey_po table in two passes. First it downloads POs changed since the stored
        /// "pos" stamp, upserting open ones field by field and deleting closed ones. Then it
        /// compares the server's full PO id list with local ids, deletes local rows the server
        /// lacks, and downloads by id the POs the device is missing, inserting the open ones.
        /// Listeners on "POsUpdatedFromServer" are told when anything was added, changed or
        /// deleted, and the stamp is advanced from the first download only.
        /// </summary>
        public async Task GetAllPOsAsync()
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            // One client with the Bearer header serves both the timestamp request and the by-id
            // request near the end.
            using var client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            //first, find the max `last_mod_on_ms` time for surveys that exist on the app
            var ts = await LastSyncTimeUtil.GetLastSyncTimeForType("pos");

            //now request all surveys newer than the given timestamp
            string qry = "";

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_ALL_POS_FOR_TIMESTAMP);

            // Example: a stored stamp of 5000 gives last_mod_on_ms=5000.
            qry += "last_mod_on_ms=" + ts.ToString();
            uriBuilder.Query = qry;

            // Shows the stamp in local time, as the survey step does.
            MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Downloading POs modified since {0} from the server.", DateTimeUtil.convertMillisToUTCDatetime(ts).ToLocalTime())), "UploadProgress");

            var responsePos = await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync();
            var pos = JsonConvert.DeserializeObject<List<survey_po>>(responsePos);

            //get the current db_pos...
            var db_pos = new List<survey_po>();
            var task_finished = false;
            // The local PO read runs on a thread-pool thread under the database lock, and the
            // awaited task has finished before the next line runs.
            await System.Threading.Tasks.Task.Run(() =>
            {
                lock (SQLiteRepository.DbLockObject)
                {
                    // A snapshot of every local PO, taken once. The upsert loop compares against
                    // it rather than querying the database per row.
                    db_pos = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().ToList();
                }
                task_finished = true;
            });

            //wait for stuff to complete
            while (!task_finished)
            {
                // task_finished is set inside the task, so this loop falls through at once after
                // the await; otherwise it would wait in 50 ms steps.
                await System.Threading.Tasks.Task.Delay(50);
            }

            // These flags, together with deletedPO, decide whether the POsUpdatedFromServer
            // message goes out at the end.
            var addedPO = false;
            var updatedPO = false;

            //everything in pos is either unchanged or changed, so add/update all rows
            var pos_to_update = pos.Where(c => c.is_closed == false).ToList();
            // Only open POs from the timestamp download are upserted here; closed ones are deleted
            // further down.
            for (var i = 0; i < pos_to_update.Count; i++)
            {
                var p = pos_to_update[i];


                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Updating Closed POs {0} out of {1}", (i + 1), pos_to_update.Count)), "UploadProgress");

                bool db_save_required = false;

                // A linear search of the snapshot, so a PO inserted earlier in this loop is not in
                // db_pos.
                var p_from_db = db_pos.Where(c => c.id == p.id).FirstOrDefault();
                // A PO new to the device is first inserted with only its key columns. Because
                // db_save_required is then true, the UpdateSafe after the field comparisons writes
                // the full row.
                if (p_from_db == null)
                {
                    p_from_db = new survey_po();
                    p_from_db.id = p.id;
                    p_from_db.po_id = p.po_id;
                    p_from_db.po_line_no = p.po_line_no;

                    // Inserting the key columns first means the row exists for the UpdateSafe
                    // below, which then writes every other field.
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                    addedPO = true;
                    db_save_required = true;
                }

                // Each pair of lines folds one field comparison into the flag and then copies the
                // server value. After the last field, p_from_db matches the server and the flag is
                // true if any field differed. Strings compare by value with !=.
                db_save_required = db_save_required || p_from_db.order_number != p.order_number;
                p_from_db.order_number = p.order_number;

                db_save_required = db_save_required || p_from_db.order_id != p.order_id;
                p_from_db.order_id = p.order_id;

                db_save_required = db_save_required || p_from_db.so_line_no != p.so_line_no;
                p_from_db.so_line_no = p.so_line_no;

                db_save_required = db_save_required || p_from_db.code_key != p.code_key;
                p_from_db.code_key = p.code_key;

                db_save_required = db_save_required || p_from_db.vendor_id != p.vendor_id;
                p_from_db.vendor_id = p.vendor_id;

                db_save_required = db_save_required || p_from_db.vendor_number != p.vendor_number;
                p_from_db.vendor_number = p.vendor_number;

                db_save_required = db_save_required || p_from_db.vendor_name != p.vendor_name;
                p_from_db.vendor_name = p.vendor_name;

                db_save_required = db_save_required || p_from_db.install_address1 != p.install_address1;
                p_from_db.install_address1 = p.install_address1;

                db_save_required = db_save_required || p_from_db.install_address2 != p.install_address2;
                p_from_db.install_address2 = p.install_address2;

                db_save_required = db_save_required || p_from_db.install_city != p.install_city;
                p_from_db.install_city = p.install_city;

                db_save_required = db_save_required || p_from_db.install_state != p.install_state;
                p_from_db.install_state = p.install_state;

                db_save_required = db_save_required || p_from_db.install_zip != p.install_zip;
                p_from_db.install_zip = p.install_zip;

                db_save_required = db_save_required || p_from_db.formatted_address != p.formatted_address;
                p_from_db.formatted_address = p.formatted_address;

                db_save_required = db_save_required || p_from_db.instructions != p.instructions;
                p_from_db.instructions = p.instructions;

                db_save_required = db_save_required || p_from_db.cust_ref != p.cust_ref;
                p_from_db.cust_ref = p.cust_ref;

                db_save_required = db_save_required || p_from_db.familiar_name != p.familiar_name;
                p_from_db.familiar_name = p.familiar_name;

                db_save_required = db_save_required || p_from_db.location_no != p.location_no;
                p_from_db.location_no = p.location_no;

                db_save_required = db_save_required || p_from_db.project_id != p.project_id;
                p_from_db.project_id = p.project_id;

                db_save_required = db_save_required || p_from_db.program_name != p.program_name;
                p_from_db.program_name = p.program_name;

                db_save_required = db_save_required || p_from_db.customer_group_name != p.customer_group_name;
                p_from_db.customer_group_name = p.customer_group_name;

                // lat and lon use plain != on the stored values, so any difference at all marks
                // the row for saving.
                db_save_required = db_save_required || (p_from_db.lat != p.lat);
                p_from_db.lat = p.lat;

                db_save_required = db_save_required || (p_from_db.lon != p.lon);
                p_from_db.lon = p.lon;

                db_save_required = db_save_required || p_from_db.project_manager_name != p.project_manager_name;
                p_from_db.project_manager_name = p.project_manager_name;

                db_save_required = db_save_required || p_from_db.project_manager_email != p.project_manager_email;
                p_from_db.project_manager_email = p.project_manager_email;

                db_save_required = db_save_required || p_from_db.project_manager_phone != p.project_manager_phone;
                p_from_db.project_manager_phone = p.project_manager_phone;

                db_save_required = db_save_required || p_from_db.company_id != p.company_id;
                p_from_db.company_id = p.company_id;

                db_save_required = db_save_required || p_from_db.customer_group_id != p.customer_group_id;
                p_from_db.customer_group_id = p.customer_group_id;

                db_save_required = db_save_required || p_from_db.location_id != p.location_id;
                p_from_db.location_id = p.location_id;

                // modified_time and last_mod_on_ms are compared too, so a PO the server re-stamped
                // without other changes is still rewritten.
                db_save_required = db_save_required || p_from_db.modified_time != p.modified_time;
                p_from_db.modified_time = p.modified_time;

                db_save_required = db_save_required || p_from_db.last_mod_on_ms != p.last_mod_on_ms;
                p_from_db.last_mod_on_ms = p.last_mod_on_ms;

                db_save_required = db_save_required || p_from_db.ralsavel_description != p.ralsavel_description;
                p_from_db.ralsavel_description = p.ralsavel_description;


                // Rows with no differing field are not written at all, so a large download of
                // unchanged POs does not rewrite the table.
                if (db_save_required)
                {
                    // Also set for new POs, because db_save_required starts true for them.
                    updatedPO = true;

                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(p_from_db);
                }
            }


            //now delete any pos that we need to..
            var po_ids_to_delete = pos.Where(c => c.is_closed == true).Select(c => c.id).ToList();
            // Set by either delete block below and checked by the final notification.
            bool deletedPO = false;
            if (po_ids_to_delete.Count > 0)
            {
                deletedPO = true;

                // Kept so the progress text can show a running total while the list shrinks.
                var total_count = po_ids_to_delete.Count;
                // Closed POs are deleted in batches of 100. Example: 250 ids delete 100 and report
                // 100 of 250, delete 100 more and report 200 of 250, and the last 50 go after the
                // loop with 250 of 250 reported.
                while (po_ids_to_delete.Count > 100)
                {
                    var po_ids = po_ids_to_delete.Take(100).ToList();

                    // The first figure is the batch size plus the ids already removed, which is
                    // the running total after this batch.
                    MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting PO {0} out of {1}", po_ids.Count + (total_count - po_ids_to_delete.Count), total_count)), "UploadProgress");
                    lock (SQLiteRepository.DbLockObject)
                    {
                        // The captured batch list is passed to sqlite-net's Table<T>().Delete, so
                        // each call removes one batch.
                        AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Delete(c => po_ids.Contains(c.id));
                    }

                    // Removing the deleted ids from the front of the list moves the next batch
                    // into place for the following Take(100).
                    foreach (var p in po_ids)
                    {
                        po_ids_to_delete.Remove(p);
                    }
                }

                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting PO {0} out of {1}", total_count, total_count)), "UploadProgress");
                lock (SQLiteRepository.DbLockObject)
                {
                    // Deletes the remaining 100 or fewer ids. For exactly 100 ids the loop never
                    // runs and this call removes them all.
                    AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Delete(c => po_ids_to_delete.Contains(c.id));
                }
            }


            //now, there are a couple of cases we still need to handle:
            //1. new PO row was added to DB - that will not be caught by the timestamp code!
            //2. a PO was deleted from the DB - that won't be caught by the initial request either
            //get all the ids we have locally...
            List<survey_po> all_local_po_rows = null;
            lock (SQLiteRepository.DbLockObject)
            {
                // Re-read after the updates and deletes above, so POs just inserted or deleted are
                // already reflected in the comparison.
                all_local_po_rows = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().ToList();
            }
            // Only the ids are needed for the set comparisons that follow.
            var all_local_po_ids = all_local_po_rows.Select(c => c.id).ToList();

            //...and all the ids that the server currently has
            var all_survey_po_ids = await GetAllSurveyPOIds();

            //find any new ids that we don't have locally
            var ids_to_add = all_survey_po_ids.Except(all_local_po_ids).ToList();

            //find any ids that we have locally but that don't exist on the server
            po_ids_to_delete = new List<int>();
            // Example: local ids {1, 2, 3} and server ids {2, 3, 4} mark 1 for deletion and 4 for
            // download.
            po_ids_to_delete.AddRange(all_local_po_ids.Except(all_survey_po_ids));

            if (po_ids_to_delete.Count > 0)
            {
                deletedPO = true;

                var total_count = po_ids_to_delete.Count;
                // Same batching of 100 as the closed-PO deletes, with its own progress text.
                while (po_ids_to_delete.Count > 100)
                {
                    var po_ids = po_ids_to_delete.Take(100).ToList();

                    MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting Old PO {0} out of {1}", po_ids.Count + (total_count - po_ids_to_delete.Count), total_count)), "UploadProgress");
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Delete(c => po_ids.Contains(c.id));
                    }

                    foreach (var p in po_ids)
                    {
                        po_ids_to_delete.Remove(p);
                    }
                }

                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting Old PO {0} out of {1}", total_count, total_count)), "UploadProgress");
                lock (SQLiteRepository.DbLockObject)
                {
                    AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Delete(c => po_ids_to_delete.Contains(c.id));
                }
            }


            // Nothing is downloaded when the device already has every server id.
            if (ids_to_add.Count > 0)
            {
                //need to download and add them here - build a comma delimited string of the ids we need
                StringBuilder sb = new StringBuilder();
                // Builds a comma list such as "4,9,12" from ids_to_add; isFirst keeps a comma off
                // the front.
                var isFirst = true;
                foreach (var i in ids_to_add)
                {
                    if (!isFirst)
                    {
                        sb.Append(",");
                    }

                    sb.Append(i.ToString());

                    isFirst = false;
                }

                qry = "";

                //replace the uriBuilder to point to the new method
                uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_MULTIPLE_SURVEY_POS);

                // Reuses the same client, so the Bearer header still applies to this request.
                qry += "comma_delimited_survey_po_ids=" + sb.ToString();
                uriBuilder.Query = qry;

                responsePos = await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync();
                var pos_to_add = JsonConvert.DeserializeObject<List<survey_po>>(responsePos);

                //reload the current db_pos
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // db_pos is refreshed so that rows written earlier in this method count as
                    // present and are not inserted again.
                    lock (SQLiteRepository.DbLockObject)
                    {
                        db_pos = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().ToList();
                    }
                    task_finished = true;
                });

                //wait for stuff to complete
                while (!task_finished)
                {
                    await System.Threading.Tasks.Task.Delay(50);
                }

                // Closed POs in the by-id reply are skipped entirely. An id the server lists but
                // reports as closed therefore stays absent locally and is requested again on the
                // next sync.
                var missing_open_pos_to_update = pos_to_add.Where(c => c.is_closed == false).ToList();
                for (var i = 0; i < missing_open_pos_to_update.Count; i++)
                {
                    var p = missing_open_pos_to_update[i];

                    //and insert it only if it does not exist yet
                    var p_from_db = db_pos.Where(c => c.id == p.id).FirstOrDefault();
                    // Unlike the first pass, the new row is filled completely before a single
                    // InsertSafe, with no follow-up update.
                    if (p_from_db == null)
                    {
                        MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Adding missing open PO {0} out of {1}", (i + 1), missing_open_pos_to_update.Count)), "UploadProgress");
                        p_from_db = new survey_po();
                        p_from_db.id = p.id;
                        p_from_db.po_id = p.po_id;
                        p_from_db.po_line_no = p.po_line_no;

                        p_from_db.order_number = p.order_number;
                        p_from_db.order_id = p.order_id;
                        p_from_db.so_line_no = p.so_line_no;
                        p_from_db.code_key = p.code_key;

                        p_from_db.vendor_id = p.vendor_id;
                        p_from_db.vendor_number = p.vendor_number;
                        p_from_db.vendor_name = p.vendor_name;

                        p_from_db.install_address1 = p.install_address1;
                        p_from_db.install_address2 = p.install_address2;
                        p_from_db.install_city = p.install_city;
                        p_from_db.install_state = p.install_state;
                        p_from_db.install_zip = p.install_zip;
                        p_from_db.formatted_address = p.formatted_address;
                        p_from_db.instructions = p.instructions;
                        p_from_db.cust_ref = p.cust_ref;
                        p_from_db.familiar_name = p.familiar_name;

                        p_from_db.location_no = p.location_no;
                        p_from_db.project_id = p.project_id;
                        p_from_db.program_name = p.program_name;
                        p_from_db.customer_group_name = p.customer_group_name;

                        p_from_db.lat = p.lat;
                        p_from_db.lon = p.lon;

                        p_from_db.project_manager_name = p.project_manager_name;
                        p_from_db.project_manager_email = p.project_manager_email;
                        p_from_db.project_manager_phone = p.project_manager_phone;

                        p_from_db.company_id = p.company_id;
                        p_from_db.customer_group_id = p.customer_group_id;
                        p_from_db.location_id = p.location_id;

                        p_from_db.modified_time = p.modified_time;
                        p_from_db.last_mod_on_ms = p.last_mod_on_ms;

                        p_from_db.ralsavel_description = p.ralsavel_description;

                        AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                        // Counts toward the POsUpdatedFromServer notification just like inserts in
                        // the first pass.
                        addedPO = true;
                    }
                    else
                    {
                        //the only thing that will have changed between here and above is the last_mod_on_id time stamp, and we don't
                        //want to change that
                    }
                }
            }

            // One message covers all changes. The po_added_or_deleted_props payload is created
            // empty here and carries no details of which rows changed.
            if (addedPO || deletedPO || updatedPO)
            {
                Xamarin.Forms.MessagingCenter.Send<po_added_or_deleted_props>(new po_added_or_deleted_props(), "POsUpdatedFromServer");
            }

            //finally: update the timestamp
            if (pos.Count > 0)
            {
                // The stamp is the largest last_mod_on_ms in the timestamp download only; POs
                // fetched by id do not move it, and an empty download leaves the stored stamp as
                // it was. Example: stamps 100, 250 and 180 store 250.
                var max_ts = pos.Max(c => c.last_mod_on_ms);
                LastSyncTimeUtil.SetLastSyncTimeForType("pos", max_ts);
            }
        }

        /// <summary>
        /// Applies one server reply covering four tables: project-to-default-survey maps, customer
        /// group asset properties, per-location asset property values, and project property-value
        /// survey mappings. Rows flagged is_deleted are removed and the rest are upserted. The
        /// location values pass through the t_location_asset_property staging table so that matches
        /// can be found with SQL joins. The stamp under "survey_asset_relationships" is saved only
        /// if a newer last_mod_on_ms came back.
        /// </summary>
        public async Task GetSurveyAssetRelationshipsAsync()
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            using var client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            //first, find the max `last_mod_on_ms` time for surveys that exist on the app
            var current_max_ts = await LastSyncTimeUtil.GetLastSyncTimeForType("survey_asset_relationships");
            // Starts at zero and takes the largest stamp from three of the lists; project maps do
            // not contribute. Comparing it with current_max_ts at the end stops an empty reply
            // from lowering the stored stamp.
            var new_max_ts = 0L;

            //now request all surveys newer than the given timestamp
            string qry = "";

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_SURVEY_ASSET_RELATIONSHIPS_FOR_TIMESTAMP);

            // Example: a stored stamp of 5000 gives last_mod_on_ms=5000 on the asset-relationship
            // method.
            qry += "last_mod_on_ms=" + current_max_ts.ToString();
            uriBuilder.Query = qry;

            // Parsed into GetSurveyAssetRelationshipsResult, whose four lists drive the rest of
            // the method.
            GetSurveyAssetRelationshipsResult result = JsonConvert.DeserializeObject<GetSurveyAssetRelationshipsResult>(await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync());


            //update the projects for asset survey map
            List<projects_for_asset_survey_map> localAssetSurveys = null;
            lock (SQLiteRepository.DbLockObject)
            {
                // Local maps are read once before the loop and searched with a linear Where for
                // each server row.
                localAssetSurveys = AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().ToList();
            }

            for (var i = 0; i < result.ProjectsForAssetSurveyMap.Count; i++)
            {
                var p = result.ProjectsForAssetSurveyMap[i];

                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Adding/Updating Project/Survey mapping {0} out of {1}", (i + 1), result.ProjectsForAssetSurveyMap.Count)), "UploadProgress");

                //lookup this row locally first
                var p_from_db = localAssetSurveys.Where(c => c.project_id == p.project_id).FirstOrDefault();
                // A new map is inserted with the server's default_survey_id already set, so the
                // check after it finds nothing to change and no update runs.
                if (p_from_db == null)
                {
                    p_from_db = new projects_for_asset_survey_map();
                    p_from_db.project_id = p.project_id;
                    p_from_db.default_survey_id = p.default_survey_id;


                    //insert it...
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                }

                //...and now ensure everything is up to date
                if (p_from_db.default_survey_id != p.default_survey_id)
                {
                    // Only default_survey_id is synced for an existing map; project_id is the
                    // lookup key and so already matches.
                    p_from_db.default_survey_id = p.default_survey_id;

                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(p_from_db);
                }
            }

            //see if we have anything to clean up
            List<int> allProjectIds = result.ProjectsForAssetSurveyMap.Select(c => c.project_id).ToList();
            List<projects_for_asset_survey_map> localAssetSurveyMaps = null;
            List<int> allLocalProjectIds = null;
            lock (SQLiteRepository.DbLockObject)
            {
                // Re-read after the upserts, so newly inserted maps are part of the comparison and
                // are not deleted.
                localAssetSurveyMaps = AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().ToList();
                allLocalProjectIds = localAssetSurveyMaps.Select(c => c.project_id).ToList();
            }
            // Any local project id missing from this reply's map list is deleted. The reply's map
            // list is therefore treated as complete rather than as changes since the stamp, and an
            // empty list clears every local map.
            var idsToDelete = allLocalProjectIds.Except(allProjectIds).ToList();

            if (idsToDelete.Count > 0)
            {
                for (var i = 0; i < idsToDelete.Count; i++)
                {
                    MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting unnecessary Project/Survey mapping {0} out of {1}", (i + 1), idsToDelete.Count)), "UploadProgress");
                    var id = idsToDelete[i];
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().Delete(c => c.project_id == id);
                    }
                }
            }


            //now update the customer group asset properties
            List<Tuple<int, int>> newlyDeletedCustomerGroupAssetProperties = new List<Tuple<int, int>>();
            //store the "is_deleted" flag on the customer group table so we know which rows to delete from t_location_asset_property
            List<customer_group_asset_property> localCustomerGroupAssetProps = null;
            lock (SQLiteRepository.DbLockObject)
            {
                // Read once before the loop, so properties inserted below are not in this list.
                localCustomerGroupAssetProps = AppSingleton.Instance.SQLiteDB.conn.Table<customer_group_asset_property>().ToList();
            }

            //for new props from the server, ignore is_deleted flag (won't be any 'new' rows from the server that are flagged as deleted)
            var active_cust_groups_from_server = result.CustomerGroupAssetProperties.Where(c => c.is_deleted == false).ToList();
            for (var i = 0; i < active_cust_groups_from_server.Count; i++) //add or update 'these' now (clear everything to delete below)
            {
                var p = active_cust_groups_from_server[i];

                var p_from_db_needs_update = false;
                // Properties are matched on the pair customer_group_id and line_no rather than on
                // a single id.
                var p_from_db = localCustomerGroupAssetProps.Where(c => c.customer_group_id == p.customer_group_id && c.line_no == p.line_no).FirstOrDefault();
                // A new property is inserted with every field and the flag is set. The UpdateSafe
                // after the comparisons therefore writes the same values once more.
                if (p_from_db == null)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Adding Customer Group Asset Property {0} out of {1}", (i + 1), active_cust_groups_from_server.Count)), "UploadProgress");

                    p_from_db = new customer_group_asset_property();
                    p_from_db.customer_group_id = p.customer_group_id;
                    p_from_db.line_no = p.line_no;

                    p_from_db.name = p.name;

                    p_from_db.property_type_id = p.property_type_id;
                    p_from_db.choices = p.choices;
                    p_from_db.required_to_save = p.required_to_save;

                    p_from_db.last_mod_on_ms = p.last_mod_on_ms;
                    p_from_db.modified_time = p.modified_time;

                    p_from_db.default_value = p.default_value;

                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                    p_from_db_needs_update = true;
                }

                // The same fold-and-copy as in GetAllPOsAsync: any differing field sets the flag,
                // then the server value is copied across.
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.name != p.name);
                p_from_db.name = p.name;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.property_type_id != p.property_type_id);
                p_from_db.property_type_id = p.property_type_id;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.choices != p.choices);
                p_from_db.choices = p.choices;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.required_to_save != p.required_to_save);
                p_from_db.required_to_save = p.required_to_save;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.last_mod_on_ms != p.last_mod_on_ms);
                p_from_db.last_mod_on_ms = p.last_mod_on_ms;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.modified_time != p.modified_time);
                p_from_db.modified_time = p.modified_time;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.default_value != p.default_value);
                p_from_db.default_value = p.default_value;

                if (p_from_db_needs_update)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Updating Customer Group Asset Property {0} out of {1}", (i + 1), active_cust_groups_from_server.Count)), "UploadProgress");
                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(p_from_db);
                }
            }

            // Deleted properties become (customer_group_id, line_no) pairs. Each pair is also
            // added to newlyDeletedCustomerGroupAssetProperties, so the location values tied to it
            // can be removed further down.
            var delete_cust_groups_from_server = result.CustomerGroupAssetProperties.Where(c => c.is_deleted == true).Select(c => Tuple.Create(c.customer_group_id, c.line_no)).ToList();
            for (var i = 0; i < delete_cust_groups_from_server.Count; i++)
            {
                MessagingCenter.Send(new PreloadDataProgress(String.Format("Deleting Customer Group Asset Property {0} out of {1}", (i + 1), delete_cust_groups_from_server.Count)), "UploadProgress");
                var id = delete_cust_groups_from_server[i];
                lock (SQLiteRepository.DbLockObject)
                {
                    AppSingleton.Instance.SQLiteDB.conn.Table<customer_group_asset_property>().Delete(c => c.customer_group_id == id.Item1 && c.line_no == id.Item2);
                }

                newlyDeletedCustomerGroupAssetProperties.Add(new Tuple<int, int>(id.Item1, id.Item2));
            }

            if (result.CustomerGroupAssetProperties.Count > 0)
            {
                // last_mod_on_ms is nullable on this type; a null counts as 0, so it never raises
                // the stamp. The maximum includes deleted rows.
                var max_ts = result.CustomerGroupAssetProperties.Max(c => c.last_mod_on_ms.GetValueOrDefault());
                if (max_ts > new_max_ts)
                {
                    new_max_ts = max_ts;
                }
            }



            //now update the asset property values:


            //Nuke everything in the t_location_asset_properties table to make sure there are no stale rows
            AppSingleton.Instance.SQLiteDB.conn.ExecuteSafe("delete from t_location_asset_property;");


            //for any stuff t_location_asset_property rows we need to insert, update or delete, gather them all and execute them against the real table in one single shot
            var distinctLocationIds = result.LocationAssetProperties.Where(c => c.is_deleted == false).Select(c => c.location_id).Distinct().ToList();
            // Gives staging rows ids 1, 2, 3 and so on in reply order. The staging table was just
            // emptied, so these ids cannot collide with older staged rows.
            var cur_id = 0;
            // Only live rows are staged; deleted ones are handled in the delete transaction
            // further down.
            var locationAssetProperties = result.LocationAssetProperties.Where(c => c.is_deleted == false).ToList();

            // With no live location values, the staging inserts and both join queries are skipped
            // and location_asset_property is left as it was.
            if (locationAssetProperties.Count > 0)
            {
                // All staging inserts share one transaction and one commit.
                AppSingleton.Instance.SQLiteDB.conn.BeginTransaction();

                for (var i = 0; i < locationAssetProperties.Count; i++)
                {
                    cur_id++;
                    var p = locationAssetProperties[i];

                    var newAssetProperty = new t_location_asset_property();
                    newAssetProperty.id = cur_id;
                    newAssetProperty.location_id = p.location_id;
                    newAssetProperty.location_asset_line_no = p.location_asset_line_no;
                    newAssetProperty.customer_group_asset_property_line_no = p.customer_group_asset_property_line_no;

                    newAssetProperty.value = p.value;

                    newAssetProperty.modified_time = p.modified_time;
                    newAssetProperty.last_mod_on_ms = p.last_mod_on_ms;
                    newAssetProperty.seq_num = p.seq_num;
                    newAssetProperty.customer_group_id = p.customer_group_id;

                    // Inserted inside the open transaction; the staged id keeps each row distinct.
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(newAssetProperty);
                }

                // Committed before the join queries, so they read the fully staged table.
                AppSingleton.Instance.SQLiteDB.conn.Commit();

                //first, update any existing rows so we don't need to INSERT OR REPLACE, which I think will
                //delete and re-insert the row (bad if there are FKs)
                List<location_asset_property> updateChunk = null;
                lock (SQLiteRepository.DbLockObject)
                {
                    // Joins live rows to staged rows on the three key columns location_id,
                    // location_asset_line_no and customer_group_asset_property_line_no. It takes
                    // the id from the live table and every value from the staged one, and
                    // UpdateAll then writes each row by that id.
                    updateChunk = AppSingleton.Instance.SQLiteDB.conn.Query<location_asset_property>(@"
SELECT l.id, l.location_id, l.location_asset_line_no, l.customer_group_asset_property_line_no, 
t.value, t.modified_time, t.last_mod_on_ms, t.seq_num, t.customer_group_id 
FROM location_asset_property l 
INNER JOIN t_location_asset_property t ON l.location_id = t.location_id AND l.location_asset_line_no = t.location_asset_line_no 
    AND l.customer_group_asset_property_line_no = t.customer_group_asset_property_line_no");
                }

                if (updateChunk.Count > 0)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Updating existing Location Asset Properties")), "UploadProgress");
                    AppSingleton.Instance.SQLiteDB.conn.UpdateAll(updateChunk);
                }

                //any rows that are NOT in location_asset_property yet, but ARE in t_location_asset_property, 
                //will have a 0 id in the query, so insert them
                List<location_asset_property> insertChunk = null;
                lock (SQLiteRepository.DbLockObject)
                {
                    // The LEFT JOIN with "l.id is null" keeps only staged rows that have no live
                    // match, so only new keys reach InsertAllSafe.
                    insertChunk = AppSingleton.Instance.SQLiteDB.conn.Query<location_asset_property>(@"
    SELECT 0 as id, t.location_id, t.location_asset_line_no, t.customer_group_asset_property_line_no, t.value, t.modified_time, t.last_mod_on_ms, t.seq_num, t.customer_group_id
FROM t_location_asset_property t
LEFT JOIN location_asset_property l ON l.location_id = t.location_id AND l.location_asset_line_no = t.location_asset_line_no AND l.customer_group_asset_property_line_no = t.customer_group_asset_property_line_no
WHERE l.id is null;
");
                }

                if (insertChunk.Count > 0)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Adding new Location Asset Properties")), "UploadProgress");
                    AppSingleton.Instance.SQLiteDB.conn.InsertAllSafe(insertChunk);
                }
            }

            // Opens the delete transaction when a customer group property was deleted above or the
            // reply flags any location value as deleted.
            if (newlyDeletedCustomerGroupAssetProperties.Any() ||
               result.LocationAssetProperties.Where(c => c.is_deleted == true).Any()
               )
            {
                // The bulk deletes for deleted customer group properties and the per-row deletes
                // commit together at the end.
                AppSingleton.Instance.SQLiteDB.conn.BeginTransaction();


                // The tuple order is (location_id, location_asset_line_no,
                // customer_group_asset_property_line_no, customer_group_id). The RemoveAll and
                // the Delete below both depend on this order.
                var del_location_asset_props = result.LocationAssetProperties.Where(c => c.is_deleted == true).Select(c => Tuple.Create(c.location_id, c.location_asset_line_no, c.customer_group_asset_property_line_no, c.customer_group_id)).ToList();
                // The sum of both delete sources, used as the "out of" figure in both loops below;
                // the counter restarts at 1 in the second loop.
                var total_count = del_location_asset_props.Count + newlyDeletedCustomerGroupAssetProperties.Count;


                //now, if any cust asset property rows were deleted above, we need to delete the corresponding rows in the local
                //location_asset_propety table (note - those rows may be deleted in the server, but if we don't delete them here, location_assets_properties
                //will have rows that reference a Customer Group Asset Property that no longer exists - we could use Foreign Keys to catch any deletes
                //(since the FK will not exist if the Customer is deleted) but that would delete any Location Assets after the deleted
                //Customer Group property...
                for (var i = 0; i < newlyDeletedCustomerGroupAssetProperties.Count; i++)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Deleting old Location Asset Property {0} out of {1}", (i + 1), total_count)), "UploadProgress");
                    var id = newlyDeletedCustomerGroupAssetProperties[i];
                    // Removes every location value for that property in one statement, matched on
                    // customer_group_id and customer_group_asset_property_line_no.
                    AppSingleton.Instance.SQLiteDB.conn.ExecuteSafe("delete from location_asset_property where customer_group_id = ? and customer_group_asset_property_line_no = ?", id.Item1, id.Item2);

                    //delete this from the main list
                    del_location_asset_props.RemoveAll(c => c.Item4 == id.Item1 && c.Item3 == id.Item2);
                }

                for (var i = 0; i < del_location_asset_props.Count; i++)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Deleting Location Asset Property {0} out of {1}", (i + 1), total_count)), "UploadProgress");
                    var id = del_location_asset_props[i];
                    lock (SQLiteRepository.DbLockObject)
                    {
                        // Matched on the three key columns only; the customer_group_id in the
                        // tuple is used just for the RemoveAll above.
                        AppSingleton.Instance.SQLiteDB.conn.Table<location_asset_property>().Delete(c => c.location_id == id.Item1 && c.location_asset_line_no == id.Item2 && c.customer_group_asset_property_line_no == id.Item3);
                    }
                }



                AppSingleton.Instance.SQLiteDB.conn.Commit();
            }


            if (result.LocationAssetProperties.Count > 0)
            {
                // Includes deleted rows, so a reply that holds only deletions still moves the
                // stamp.
                var max_ts = result.LocationAssetProperties.Max(c => c.last_mod_on_ms);
                if (max_ts > new_max_ts)
                {
                    new_max_ts = max_ts;
                }
            }

            //Nuke everything in the t_location_asset_properties table to make sure there are no stale rows
            AppSingleton.Instance.SQLiteDB.conn.ExecuteSafe("delete from t_location_asset_property;");

            //now do the same thing for the t_project_asset_property_value_survey table
            List<project_asset_property_value_survey> localProjectAssetPropertyValueSurveys = null;
            lock (SQLiteRepository.DbLockObject)
            {
                // Mappings are matched by their server id, unlike the customer group properties.
                localProjectAssetPropertyValueSurveys = AppSingleton.Instance.SQLiteDB.conn.Table<project_asset_property_value_survey>().ToList();
            }

            var active_project_asset_prop_value_survey_mappings_from_server = result.ProjectAssetProjectValueSurveyMappings.Where(c => c.is_deleted == false).ToList();
            for (var i = 0; i < active_project_asset_prop_value_survey_mappings_from_server.Count; i++)
            {
                project_asset_property_value_survey p = active_project_asset_prop_value_survey_mappings_from_server[i];

                var p_from_db_needs_update = false;
                var p_from_db = localProjectAssetPropertyValueSurveys.Where(c => c.id == p.id).FirstOrDefault();
                if (p_from_db == null)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Adding ProjectAsset Survey Mapping {0} out of {1}", (i + 1), active_project_asset_prop_value_survey_mappings_from_server.Count)), "UploadProgress");

                    p_from_db = new project_asset_property_value_survey();
                    p_from_db.id = p.id;

                    p_from_db.project_id = p.project_id;
                    p_from_db.customer_group_asset_property_line_no = p.customer_group_asset_property_line_no;

                    p_from_db.value = p.value;
                    p_from_db.survey_id = p.survey_id;

                    p_from_db.modified_time = p.modified_time;
                    p_from_db.last_mod_on_ms = p.last_mod_on_ms;

                    // Inserted with every field; the flag then forces one more UpdateSafe with the
                    // same values.
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                    p_from_db_needs_update = true;
                }

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.project_id != p.project_id);
                p_from_db.project_id = p.project_id;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.customer_group_asset_property_line_no != p.customer_group_asset_property_line_no);
                p_from_db.customer_group_asset_property_line_no = p.customer_group_asset_property_line_no;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.value != p.value);
                p_from_db.value = p.value;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.survey_id != p.survey_id);
                p_from_db.survey_id = p.survey_id;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.modified_time != p.modified_time);
                p_from_db.modified_time = p.modified_time;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.last_mod_on_ms != p.last_mod_on_ms);
                p_from_db.last_mod_on_ms = p.last_mod_on_ms;

                if (p_from_db_needs_update)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Updating ProjectAsset Survey Mapping {0} out of {1}", (i + 1), active_project_asset_prop_value_survey_mappings_from_server.Count)), "UploadProgress");
                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(p_from_db);
                }
            }

            // Deleted mappings go in batches of 100, with the same progress arithmetic as the PO
            // deletes in GetAllPOsAsync.
            var del_ids = result.ProjectAssetProjectValueSurveyMappings.Where(c => c.is_deleted == true).Select(c => c.id).ToList();
            if (del_ids.Count > 0)
            {
                var total_count = del_ids.Count;
                while (del_ids.Count > 100)
                {
                    var page_set = del_ids.Take(100).ToList();
                    // Example: 230 ids report 100 of 230, then 200 of 230 in this loop, and 230 of
                    // 230 for the last 30.
                    MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting ProjectAsset Survey Mapping {0} out of {1}", page_set.Count + (total_count - del_ids.Count), total_count)), "UploadProgress");
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Table<project_asset_property_value_survey>().Delete(c => page_set.Contains(c.id));
                    }

                    foreach (var p in page_set)
                    {
                        del_ids.Remove(p);
                    }
                }

                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting ProjectAsset Survey Mapping {0} out of {1}", total_count, total_count)), "UploadProgress");
                lock (SQLiteRepository.DbLockObject)
                {
                    AppSingleton.Instance.SQLiteDB.conn.Table<project_asset_property_value_survey>().Delete(c => del_ids.Contains(c.id));
                }
            }

            if (result.ProjectAssetProjectValueSurveyMappings.Count > 0)
            {
                var max_ts = result.ProjectAssetProjectValueSurveyMappings.Max(c => c.last_mod_on_ms);
                if (max_ts > new_max_ts)
                {
                    new_max_ts = max_ts;
                }
            }

            // Example: stored 500 and a reply maximum of 800 saves 800. A reply with no rows
            // leaves new_max_ts at 0, so nothing is saved.
            if (new_max_ts > current_max_ts)
            {
                LastSyncTimeUtil.SetLastSyncTimeForType("survey_asset_relationships", new_max_ts);
            }

            return;
        }

        /// <summary>
        /// Does the same project map, customer group property and property-value survey mapping
        /// work as GetSurveyAssetRelationshipsAsync, but its reply type has no location values, so
        /// the staging table and the location deletes are not used. It keeps its own stamp under
        /// "survey_asset_relationships_without_assets", so switching app mode does not reuse the
        /// other method's stamp.
        /// </summary>
        public async Task GetSurveyAssetRelationshipsWithoutAssetsAsync()
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            using var client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            //first, find the max `last_mod_on_ms` time for surveys that exist on the app
            var current_max_ts = await LastSyncTimeUtil.GetLastSyncTimeForType("survey_asset_relationships_without_assets");
            // Same zero start as the asset version; here only the customer group properties and
            // the mappings feed it.
            var new_max_ts = 0L;

            //now request all surveys newer than the given timestamp
            string qry = "";

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_SURVEY_ASSET_RELATIONSHIPS_WITHOUT_ASSETS_FOR_TIMESTAMP);

            qry += "last_mod_on_ms=" + current_max_ts.ToString();
            uriBuilder.Query = qry;

            // Parsed into GetSurveyAssetRelationshipsWithoutAssetsResult from a separate server
            // method.
            GetSurveyAssetRelationshipsWithoutAssetsResult result = JsonConvert.DeserializeObject<GetSurveyAssetRelationshipsWithoutAssetsResult>(await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync());


            //update the projects for asset survey map
            List<projects_for_asset_survey_map> localAssetSurveys = null;
            lock (SQLiteRepository.DbLockObject)
            {
                localAssetSurveys = AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().ToList();
            }

            // Same per-project upsert as the asset version, keyed by project_id.
            for (int i = 0; i < result.ProjectsForAssetSurveyMap.Count; i++)
            {
                var p = result.ProjectsForAssetSurveyMap[i];

                //lookup this row locally first
                var p_from_db = localAssetSurveys.Where(c => c.project_id == p.project_id).FirstOrDefault();
                // Progress here is posted only when a row is inserted or changed, while the asset
                // version posts for every map.
                if (p_from_db == null)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Adding new Project for Asset Survey Map record {0} out of {1}", (i + 1), result.ProjectsForAssetSurveyMap.Count)), "UploadProgress");
                    p_from_db = new projects_for_asset_survey_map();
                    p_from_db.project_id = p.project_id;
                    p_from_db.default_survey_id = p.default_survey_id;


                    //insert it...
                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                }

                //...and now ensure everything is up to date
                if (p_from_db.default_survey_id != p.default_survey_id)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Updating existing Project for Asset Survey Map record {0} out of {1}", (i + 1), result.ProjectsForAssetSurveyMap.Count)), "UploadProgress");
                    p_from_db.default_survey_id = p.default_survey_id;

                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(p_from_db);
                }
            }

            //see if we have anything to clean up
            List<int> allProjectIds = result.ProjectsForAssetSurveyMap.Select(c => c.project_id).ToList();
            // Re-read after the upserts, so just-inserted maps are compared too.
            List<projects_for_asset_survey_map> localAssetSurveyMaps = null;
            lock (SQLiteRepository.DbLockObject)
            {
                localAssetSurveyMaps = AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().ToList();
            }
            List<int> allLocalProjectIds = localAssetSurveyMaps.Select(c => c.project_id).ToList();
            // As in the asset version, a local project id absent from the reply is deleted, and an
            // empty map list clears them all.
            List<int> idsToDelete = allLocalProjectIds.Except(allProjectIds).ToList();

            if (idsToDelete.Count > 0)
            {
                for (var i = 0; i < idsToDelete.Count; i++)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Deleting Project for Asset Survey Map record {0} out of {1}", (i + 1), idsToDelete.Count)), "UploadProgress");
                    var id = idsToDelete[i];
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Table<projects_for_asset_survey_map>().Delete(c => c.project_id == id);
                    }
                }
            }



            //now update the customer group asset properties
            var newlyDeletedCustomerGroupAssetProperties = new List<Tuple<int, int>>();
            //store the "is_deleted" flag on the customer group table so we know which rows to delete from t_location_asset_property
            List<customer_group_asset_property> localCustomerGroupAssetProps = null;
            lock (SQLiteRepository.DbLockObject)
            {
                localCustomerGroupAssetProps = AppSingleton.Instance.SQLiteDB.conn.Table<customer_group_asset_property>().ToList();
            }



            //for new props from the server, ignore is_deleted flag (won't be any 'new' rows from the server that are flagged as deleted)
            var active_cust_groups_from_server = result.CustomerGroupAssetProperties.Where(c => c.is_deleted == false).ToList();
            for (var i = 0; i < active_cust_groups_from_server.Count; i++) //add or update 'these' now (clear everything to delete below)
            {
                var p = active_cust_groups_from_server[i];

                var p_from_db_needs_update = false;
                // Matched on customer_group_id and line_no, as in the asset version.
                var p_from_db = localCustomerGroupAssetProps.Where(c => c.customer_group_id == p.customer_group_id && c.line_no == p.line_no).FirstOrDefault();
                if (p_from_db == null)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Adding Customer Group Asset Property {0} out of {1}", (i + 1), active_cust_groups_from_server.Count)), "UploadProgress");
                    p_from_db = new customer_group_asset_property();
                    p_from_db.customer_group_id = p.customer_group_id;
                    p_from_db.line_no = p.line_no;

                    p_from_db.name = p.name;

                    p_from_db.property_type_id = p.property_type_id;
                    p_from_db.choices = p.choices;
                    p_from_db.required_to_save = p.required_to_save;

                    p_from_db.last_mod_on_ms = p.last_mod_on_ms;
                    p_from_db.modified_time = p.modified_time;

                    p_from_db.default_value = p.default_value;

                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                    p_from_db_needs_update = true;
                }

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.name != p.name);
                p_from_db.name = p.name;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.property_type_id != p.property_type_id);
                p_from_db.property_type_id = p.property_type_id;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.choices != p.choices);
                p_from_db.choices = p.choices;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.required_to_save != p.required_to_save);
                p_from_db.required_to_save = p.required_to_save;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.last_mod_on_ms != p.last_mod_on_ms);
                p_from_db.last_mod_on_ms = p.last_mod_on_ms;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.modified_time != p.modified_time);
                p_from_db.modified_time = p.modified_time;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.default_value != p.default_value);
                p_from_db.default_value = p.default_value;

                if (p_from_db_needs_update)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Updating Customer Group Asset Property {0} out of {1}", (i + 1), active_cust_groups_from_server.Count)), "UploadProgress");
                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(p_from_db);
                }
            }

            // Deleted pairs are removed from customer_group_asset_property one at a time and
            // collected in newlyDeletedCustomerGroupAssetProperties.
            var delete_cust_groups_from_server = result.CustomerGroupAssetProperties.Where(c => c.is_deleted == true).Select(c => Tuple.Create(c.customer_group_id, c.line_no)).ToList();
            if (delete_cust_groups_from_server.Count > 0)
            {
                for (var i = 0; i < delete_cust_groups_from_server.Count; i++)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Deleting Customer Group Asset Property {0} out of {1}", (i + 1), delete_cust_groups_from_server.Count)), "UploadProgress");
                    var id = delete_cust_groups_from_server[i];
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Table<customer_group_asset_property>().Delete(c => c.customer_group_id == id.Item1 && c.line_no == id.Item2);
                    }

                    newlyDeletedCustomerGroupAssetProperties.Add(new Tuple<int, int>(id.Item1, id.Item2));
                }
            }

            if (result.CustomerGroupAssetProperties.Count > 0)
            {
                // Nullable stamps count as 0, and deleted rows are included in the maximum.
                var max_ts = result.CustomerGroupAssetProperties.Max(c => c.last_mod_on_ms.GetValueOrDefault());
                if (max_ts > new_max_ts)
                {
                    new_max_ts = max_ts;
                }
            }



            //now update the asset property values:
            //now do the same thing for the t_project_asset_property_value_survey table
            List<project_asset_property_value_survey> localProjectAssetPropertyValueSurveys = null;
            lock (SQLiteRepository.DbLockObject)
            {
                localProjectAssetPropertyValueSurveys = AppSingleton.Instance.SQLiteDB.conn.Table<project_asset_property_value_survey>().ToList();
            }

            var active_project_asset_prop_value_survey_mappings_from_server = result.ProjectAssetProjectValueSurveyMappings.Where(c => c.is_deleted == false).ToList();
            for (var i = 0; i < active_project_asset_prop_value_survey_mappings_from_server.Count; i++)
            {
                project_asset_property_value_survey p = active_project_asset_prop_value_survey_mappings_from_server[i];

                var p_from_db_needs_update = false;
                // Looked up by server id in the list read before the loop, so rows inserted in
                // this loop are not found here.
                var p_from_db = localProjectAssetPropertyValueSurveys.Where(c => c.id == p.id).FirstOrDefault();
                if (p_from_db == null)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Adding Asset Property Value {0} out of {1}", (i + 1), active_project_asset_prop_value_survey_mappings_from_server.Count)), "UploadProgress");

                    p_from_db = new project_asset_property_value_survey();
                    p_from_db.id = p.id;

                    p_from_db.project_id = p.project_id;
                    p_from_db.customer_group_asset_property_line_no = p.customer_group_asset_property_line_no;

                    p_from_db.value = p.value;
                    p_from_db.survey_id = p.survey_id;

                    p_from_db.modified_time = p.modified_time;
                    p_from_db.last_mod_on_ms = p.last_mod_on_ms;

                    AppSingleton.Instance.SQLiteDB.conn.InsertSafe(p_from_db);
                    p_from_db_needs_update = true;
                }

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.project_id != p.project_id);
                p_from_db.project_id = p.project_id;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.customer_group_asset_property_line_no != p.customer_group_asset_property_line_no);
                p_from_db.customer_group_asset_property_line_no = p.customer_group_asset_property_line_no;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.value != p.value);
                p_from_db.value = p.value;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.survey_id != p.survey_id);
                p_from_db.survey_id = p.survey_id;

                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.modified_time != p.modified_time);
                p_from_db.modified_time = p.modified_time;
                p_from_db_needs_update = p_from_db_needs_update || (p_from_db.last_mod_on_ms != p.last_mod_on_ms);
                p_from_db.last_mod_on_ms = p.last_mod_on_ms;

                if (p_from_db_needs_update)
                {
                    MessagingCenter.Send(new PreloadDataProgress(String.Format("Updating Asset Property Value {0} out of {1}", (i + 1), active_project_asset_prop_value_survey_mappings_from_server.Count)), "UploadProgress");
                    AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(p_from_db);
                }
            }

            var del_ids = result.ProjectAssetProjectValueSurveyMappings.Where(c => c.is_deleted == true).Select(c => c.id).ToList();
            if (del_ids.Count > 0)
            {
                var total_count = del_ids.Count;
                // Batches of 100 as elsewhere. Example: 130 ids delete 100 and report 100 of 130,
                // then the last 30 go with 130 of 130.
                while (del_ids.Count > 100)
                {
                    var page_set = del_ids.Take(100).ToList();
                    MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting Asset Propert Value {0} out of {1}", page_set.Count + (total_count - del_ids.Count), total_count)), "UploadProgress");
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Table<project_asset_property_value_survey>().Delete(c => page_set.Contains(c.id));
                    }

                    foreach (var p in page_set)
                    {
                        del_ids.Remove(p);
                    }
                }

                MessagingCenter.Instance.Send(new PreloadDataProgress(String.Format("Deleting Asset Propert Value {0} out of {1}", total_count, total_count)), "UploadProgress");
                lock (SQLiteRepository.DbLockObject)
                {
                    AppSingleton.Instance.SQLiteDB.conn.Table<project_asset_property_value_survey>().Delete(c => del_ids.Contains(c.id));
                }
            }

            if (result.ProjectAssetProjectValueSurveyMappings.Count > 0)
            {
                var max_ts = result.ProjectAssetProjectValueSurveyMappings.Max(c => c.last_mod_on_ms);
                if (max_ts > new_max_ts)
                {
                    new_max_ts = max_ts;
                }
            }

            // Saved only when newer than the stored value, so an empty reply keeps the stamp.
            if (new_max_ts > current_max_ts)
            {
                LastSyncTimeUtil.SetLastSyncTimeForType("survey_asset_relationships_without_assets", new_max_ts);
            }


            return;
        }

        /// <summary>
        /// Downloads a location's asset property values straight from the server, without touching
        /// the local table. They are ordered by seq_num, with location_asset_line_no breaking ties.
        /// </summary>
        public async Task<List<location_asset_property>> GetAllAssetPropertiesForLocation(int location_id)
        {
            //first send a request for the token
            string authToken = await AuthService.GetInstance().GetAuthTokenAsync();

            HttpClient client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + authToken);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_ASSET_PROPERTIES_FOR_LOCATION);

            string qry = "location_id=" + location_id.ToString();
            uriBuilder.Query = qry;

            return JsonConvert.DeserializeObject<List<location_asset_property>>(await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync())
                              .OrderBy(c => c.seq_num)
                              .ThenBy(c => c.location_asset_line_no)
                              .ToList();
        }

        /// <summary>
        /// Shape of the credentials reply; Json.NET fills username and password by matching
        /// property names.
        /// </summary>
        public class GetFTPCredentialsResult
        {
            public string username { get; set; }
            public string password { get; set; }

            public GetFTPCredentialsResult()
            {

            }
        }

        /// <summary>
        /// Unlike most calls here, the caller supplies the bearer token, so this request does not
        /// go through AuthService.
        /// </summary>
        public async Task<GetFTPCredentialsResult> GetFTPCredentials(string token)
        {
            var client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_FTP_CREDENTIALS);

            var resultString = await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<GetFTPCredentialsResult>(resultString);
            return result;
        }

        /// <summary>
        /// Fetches the last PO snapshot as a ralsavel_initial_data_load object, using a token
        /// supplied by the caller. Nothing is written locally here.
        /// </summary>
        public async Task<ralsavel_initial_data_load> GetLastPOSnapshot(string token)
        {
            var client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            var uriBuilder = new UriBuilder(WebServiceConstants.URL + WebServiceConstants.METHOD_GET_LAST_PO_SNAPSHOT);

            var resultString = await (await client.GetAsync(uriBuilder.Uri)).Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<ralsavel_initial_data_load>(resultString);
            return result;
        }

        /// <summary>
        /// Payload of SyncProgressUpdated: a percentage together with its status text.
        /// </summary>
        public class SyncProgressUpdatedEventArgs : EventArgs
        {
            /// <summary>
            /// Set to 25, 75 or 100 by SyncAllAsync.
            /// </summary>
            public int progress { get; set; }
            public string message { get; set; }

            public SyncProgressUpdatedEventArgs()
            {

            }
        }

        /// <summary>
        /// Handler signature for SyncProgressUpdated; PostProgress passes the service instance as
        /// the sender.
        /// </summary>
        public delegate void SyncProgressUpdatedEventHandler(object sender, SyncProgressUpdatedEventArgs args);

    }
}
