/*
 * Picks the first page from the local SQLite user and survey state, then starts uploads, an
 * immediate sync, an hourly scheduled sync and a five-minute upload timer. A sync downloads POs,
 * survey-asset relationships and surveys on a background task. It reports each stage through
 * MessagingCenter messages carrying a download_sync record, and stores failed syncs in the
 * database. Three uuid-keyed dictionaries track in-flight uploads of visit surveys, new assets and
 * support emails; uploaders report start, progress, success and errors through the Notify methods,
 * which rebroadcast the tracked object. SetMainPage and the lifecycle overrides start and stop the
 * compass and location tracking, and the IAppSingleton constructor must open the database before
 * StartFirstPage reads it.
 */
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalsaVel
{
    public partial class App : Xamarin.Forms.Application
    {
        /// <summary>
        /// Set by the parameterless constructor, so other code can reach the running app without
        /// holding a reference.
        /// </summary>
        public static App Instance;
        /// <summary>
        /// Set when a running survey is restored and recomputed by SetMainPage; OnStart and
        /// OnResume read it to decide whether to restart the compass.
        /// </summary>
        public bool SurveyInProgress = false;
        /// <summary>
        /// Interval for scheduled syncs: five minutes by default, replaced whenever EnableSync
        /// receives a span (StartFirstPage passes 60 minutes).
        /// </summary>
        private TimeSpan syncSpan = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Read by the schedule timer on each tick, so clearing it stops the timer at its next tick
        /// rather than at once.
        /// </summary>
        private bool doSyncOnSchedule = false;
        /// <summary>
        /// Guard that keeps RunSync from overlapping; every exit path of the background task resets
        /// it.
        /// </summary>
        public bool Syncing = false;
        /// <summary>
        /// Keeps EnableSync from starting a second schedule timer; cleared only when the timer
        /// callback returns false.
        /// </summary>
        private bool timerRunning = false;
        /// <summary>
        /// Replaced at the start of each RunSync and used as the payload of every sync message.
        /// </summary>
        public download_sync CurrentSync;
        /// <summary>
        /// Null whenever scheduled syncing is switched off.
        /// </summary>
        public DateTime? NextSyncTime;

        /// <summary>
        /// Entries are removed only on successful completion; an error leaves the entry in place so
        /// pending-upload lists still show it.
        /// </summary>
        private Dictionary<string, ralsavel_visit_survey> uploadingVisitSurveys = new Dictionary<string, ralsavel_visit_survey>();

        /// <summary>
        /// Same lifecycle as the visit survey map, for new assets.
        /// </summary>
        private Dictionary<string, new_asset> uploadingNewAssets = new Dictionary<string, new_asset>();

        /// <summary>
        /// Same lifecycle as the visit survey map, for support emails.
        /// </summary>
        private Dictionary<string, support_email> uploadingSupportEmails = new Dictionary<string, support_email>();

        public App()
        {
            InitializeComponent();
            Instance = this;
            AppCenter.Start("android={APP_CENTER_ANDROID_SECRET};" +
                  "ios={APP_CENTER_IOS_SECRET}",
                  typeof(Analytics), typeof(Crashes));

        }

        /// <summary>
        /// Stops scheduled syncing and clears the stored password, so a later StartFirstPage also
        /// routes to login; assumes at least one user row exists.
        /// </summary>
        public async void ForceLogin()
        {
            EnableSync(false);
            user usr = null;
            lock (SQLiteRepository.DbLockObject)
            {
                usr = AppSingleton.Instance.SQLiteDB.conn.Table<user>().FirstOrDefault();
            }
            usr.password = null;
            AppSingleton.Instance.SQLiteDB.conn.UpdateSafe(usr);
            // Changes to MainPage must happen on the UI thread, so the switch to login is
            // marshalled there.
            Device.BeginInvokeOnMainThread(() =>
            {
                SetMainPage(new NavigationPage(new LoginPage()));
            });
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so InitializeComponent and Instance are
        /// set before the singleton and database are prepared.
        /// </summary>
        public App(IAppSingleton appSingleton) : this()
        {
            AppSingleton.Instance = appSingleton;
            var path = AppSingleton.Instance.GetDatabasePath();
            // On first run no database exists at the path, so a bundled copy is placed there
            // before the repository opens it.
            if (!File.Exists(path))
            {
                AppSingleton.Instance.CopyDBFromSqliteDirectory();
            }
            AppSingleton.Instance.SQLiteDB = new SQLiteRepository(path);
            StartFirstPage();
        }

        /// <summary>
        /// No user or no password routes to login, and a missing PreloadData setting routes to
        /// InitialLoadPage; both return early and start no uploads or syncs. Otherwise a running
        /// survey is reopened, or the site list is shown, and only these branches reach the
        /// background work at the end.
        /// </summary>
        public void StartFirstPage()
        {
            user usr = AppSingleton.Instance.SQLiteDB.GetUser();
            if (usr == null || usr.password == null)
            {
                SetMainPage(new NavigationPage(new LoginPage()));
                return;
            }
            else
            {
                string loadState = app_settings.GetValue("PreloadData");
                if (string.IsNullOrEmpty(loadState))
                {
                    SetMainPage(new InitialLoadPage());
                    return;
                }
                else
                {
                    ralsavel_visit_survey running_survey = null;
                    survey_po running_survey_po = null;
                    survey survey = null;
                    lock (SQLiteRepository.DbLockObject)
                    {
                        // A running survey has no end time and is neither cancelled nor paused;
                        // the first match wins.
                        running_survey = AppSingleton.Instance.SQLiteDB.conn.Table<ralsavel_visit_survey>()
                                   .Where(c => c.end_datetime == null && c.is_cancelled == false && c.is_paused == false).FirstOrDefault();
                    }
                    if (running_survey != null)
                    {
                        SurveyInProgress = true;
                        running_survey_po = AppSingleton.Instance.SQLiteDB.conn.Table<survey_po>().Where(c => c.id == running_survey.survey_po_id).FirstOrDefault();
                        survey = AppSingleton.Instance.SQLiteDB.conn.Table<survey>().Where(c => c.id == running_survey.survey_id).FirstOrDefault();
                        // SetMainPage recomputes SurveyInProgress from the root page type, so the
                        // flag set above can change here.
                        SetMainPage(new NavigationPage(new MainFlyoutPage(new SurveyMenuItemPage(running_survey.uuid), new SurveyPage(new SurveyMenuItemPage(running_survey.uuid), running_survey, survey, running_survey_po), survey.name,"slideout.png")));
                    }
                    else
                    {
                        SetMainPage(new NavigationPage(new MainFlyoutPage(new POMenuItemPage(), new POsPage(), "Vantage Point - Site List","slideout.png")));
                    }
                }
            }
            // SyncNow is not awaited, so StartFirstPage returns while the sync continues; the
            // hourly schedule and the five-minute upload timer start right after it.
            UploadService.StartUploads();
            SyncNow();
            EnableSync(true, TimeSpan.FromMinutes(60));
            StartUploadTimer();
            AppSingleton.Instance.DeleteExpiredPublicFilesAsync();
        }

        private void StartUploadTimer()
        {
            // Returning true keeps this timer repeating for the life of the app; nothing stops it.
            Device.StartTimer(TimeSpan.FromMinutes(5), () =>
            {
                UploadService.StartUploads();
                return true;
            });
        }

        /// <summary>
        /// Runs one full download sync; if another is running, the call returns at once and the
        /// caller sees a completed task.
        /// </summary>
        async Task RunSync()
        {
            if (Syncing)
            {
                return;
            }
            Syncing = true;
            // Start time is stored both as milliseconds since the epoch and as a local DateTime.
            CurrentSync = new download_sync() { uuid = Guid.NewGuid(), start_time = DateTimeUtil.GetMillisSinceEpoch(), start_datetime = DateTime.Now, current_status = download_sync_status.STARTING };
            MessagingCenter.Send(CurrentSync, "SyncStarted");
            // The download work runs on the thread pool so it does not block the UI thread.
            // MessagingCenter delivers the messages sent inside it on that worker thread.
            await Task.Run(async () =>
            {
                // Offline, the failure is recorded and stored, and the method returns without
                // touching the download service.
                if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    //can't sync without connectivity
                    CurrentSync.end_time = DateTimeUtil.GetMillisSinceEpoch();
                    CurrentSync.end_datetime = DateTime.Now;
                    CurrentSync.current_status = download_sync_status.COMPLETED_WITH_ERROR;
                    CurrentSync.message = "Error syncing: No internet connection.";
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Insert(CurrentSync);
                    }
                    MessagingCenter.Send(CurrentSync, "SyncCompletedWithError");
                    Syncing = false;
                    return;
                }
                try
                {

                    // Each stage sets its status and sends SyncStatusChanged before its download
                    // runs, so listeners see the stage about to run: POs, then relationships, then
                    // surveys.
                    CurrentSync.current_status = download_sync_status.UPDATING_POS;
                    MessagingCenter.Send(CurrentSync, "SyncStatusChanged");
                    var ds = RalsaVel.Service.DownloadService.GetInstance();
                    await ds.GetAllPOsAsync();
                    CurrentSync.current_status = download_sync_status.UPDATING_SURVEYS_ASSET_MAPPINGS;
                    MessagingCenter.Send(CurrentSync, "SyncStatusChanged");
                    // The asset mode downloads the relationships with their assets; every other
                    // mode downloads them without assets.
                    if (AppSingleton.Instance.AppMode == AppModeType.RalsaVel)
                    {
                        await ds.GetSurveyAssetRelationshipsAsync();
                    }
                    else
                    {
                        await ds.GetSurveyAssetRelationshipsWithoutAssetsAsync();
                    }
                    CurrentSync.current_status = download_sync_status.UPDATING_SURVEYS;
                    MessagingCenter.Send(CurrentSync, "SyncStatusChanged");
                    await ds.GetAllSurveysAsync();
                    // The success path only broadcasts the record; of the paths shown, only
                    // failures are inserted into the database.
                    CurrentSync.end_time = DateTimeUtil.GetMillisSinceEpoch();
                    CurrentSync.end_datetime = DateTime.Now;
                    CurrentSync.current_status = download_sync_status.COMPLETED;
                    MessagingCenter.Send(CurrentSync, "SyncCompleted");
                    Syncing = false;
                }
                catch (Exception ex)
                {
                    //network error or other error 
                    CurrentSync.end_time = DateTimeUtil.GetMillisSinceEpoch();
                    CurrentSync.end_datetime = DateTime.Now;
                    CurrentSync.current_status = download_sync_status.COMPLETED_WITH_ERROR;
                    // ex.ToString includes the exception type and stack trace, so the stored
                    // message can be long.
                    CurrentSync.message = "Error syncing: " + ex.ToString();
                    lock (SQLiteRepository.DbLockObject)
                    {
                        AppSingleton.Instance.SQLiteDB.conn.Insert(CurrentSync);
                    }
                    MessagingCenter.Send(CurrentSync, "SyncCompletedWithError");
                    Syncing = false;
                }

            });
        }

        /// <summary>
        /// Awaiting this waits for the whole sync, or returns immediately if one is already in
        /// progress.
        /// </summary>
        public async Task SyncNow()
        {
            await RunSync();
        }

        /// <summary>
        /// Example: EnableSync(true, 60 minutes) with no timer running sets the span, sets
        /// NextSyncTime to now plus 60 minutes and starts a 60-minute timer. A later
        /// EnableSync(false) clears the flag and NextSyncTime; the timer ends on its next tick. A
        /// span passed while a timer runs changes only NextSyncTime, not the running timer's
        /// interval.
        /// </summary>
        public void EnableSync(bool doSyncOnSchedule, TimeSpan? syncSpan = null)
        {
            this.doSyncOnSchedule = doSyncOnSchedule;
            if (!doSyncOnSchedule) NextSyncTime = null;
            if (syncSpan != null)
            {
                this.syncSpan = (TimeSpan)syncSpan;
            }
            if (!timerRunning)
            {
                if (doSyncOnSchedule)
                {
                    timerRunning = true;
                    NextSyncTime = DateTime.Now.Add(this.syncSpan);
                    Device.StartTimer(this.syncSpan, () =>
                    {
                        // RunSync is not awaited; its Syncing guard skips this tick's sync if the
                        // previous one is still running.
                        if (this.doSyncOnSchedule) RunSync();
                        if (!this.doSyncOnSchedule)
                        {
                            timerRunning = false;
                            return false;
                        }
                        NextSyncTime = DateTime.Now.Add(this.syncSpan);
                        return true;
                    });
                }
            }
        }

        public void NotifySurveyUploadBegan(string uuid, ralsavel_visit_survey vs)
        {
            // Adds the entry or replaces one under the same uuid, then broadcasts the stored
            // object.
            if (!uploadingVisitSurveys.ContainsKey(uuid))
            {
                uploadingVisitSurveys.Add(uuid, vs);
            }
            else
            {
                uploadingVisitSurveys[uuid] = vs;
            }
            MessagingCenter.Send(uploadingVisitSurveys[uuid], "UploadStarted");
        }

        public void NotifySurveyUploadCompleted(string uuid)
        {
            // Unknown uuids are ignored; known ones are broadcast before removal, so listeners
            // still receive the object.
            if (uploadingVisitSurveys.ContainsKey(uuid))
            {
                MessagingCenter.Send(uploadingVisitSurveys[uuid], "UploadCompleted");
                uploadingVisitSurveys.Remove(uuid);
            }
        }

        public void NotifySurveyUploadCompletedWithError(string uuid, string error_message)
        {
            // The object keeps its error and stays tracked, so GetPendingUploads still lists it
            // after the failure.
            if (uploadingVisitSurveys.ContainsKey(uuid))
            {
                var vs = uploadingVisitSurveys[uuid];
                vs.error_message = error_message;
                MessagingCenter.Send(vs, "UploadCompletedWithError");
            }
        }

        public void NotifySurveyBytesSent(string uuid, long bytesSent, long totalBytesSent, long totalBytesExpectedToSend)
        {
            // Copies the counters onto the tracked object; for example, 5000 sent of 20000
            // expected lets a listener show 25%.
            if (uploadingVisitSurveys.ContainsKey(uuid))
            {
                var vs = uploadingVisitSurveys[uuid];
                vs.bytes_sent = bytesSent;
                vs.total_bytes_sent = totalBytesSent;
                vs.total_bytes_expected_to_send = totalBytesExpectedToSend;
                MessagingCenter.Send(vs, "SurveyBytesSent");
            }
        }


        public Dictionary<string, ralsavel_visit_survey> GetPendingUploads()
        {
            // Returns the live dictionary, not a copy, so later Notify calls change what the
            // holder sees.
            return uploadingVisitSurveys;
        }

        //New Asset uploads


        public void NotifyNewAssetUploadBegan(string uuid, new_asset na)
        {
            // Same add-or-replace-then-broadcast rule as for visit surveys.
            if (!uploadingNewAssets.ContainsKey(uuid))
            {
                uploadingNewAssets.Add(uuid, na);
            }
            else
            {
                uploadingNewAssets[uuid] = na;
            }
            MessagingCenter.Send(uploadingNewAssets[uuid], "NewAssetUploadStarted");
        }

        public void NotifyNewAssetUploadCompleted(string uuid)
        {
            // Broadcasts, then removes; unknown uuids are ignored.
            if (uploadingNewAssets.ContainsKey(uuid))
            {
                MessagingCenter.Send(uploadingNewAssets[uuid], "NewAssetUploadCompleted");
                uploadingNewAssets.Remove(uuid);
            }
        }

        public void NotifyNewAssetUploadCompletedWithError(string uuid, string error_message)
        {
            // The entry stays tracked after an error, with the message attached.
            if (uploadingNewAssets.ContainsKey(uuid))
            {
                var na = uploadingNewAssets[uuid];
                na.error_message = error_message;
                MessagingCenter.Send(na, "NewAssetUploadCompletedWithError");
            }
        }

        public void NotifyAssetBytesSent(string uuid, long bytesSent, long totalBytesSent, long totalBytesExpectedToSend)
        {
            // Progress counters are copied onto the tracked asset before the broadcast.
            if (uploadingNewAssets.ContainsKey(uuid))
            {
                var na = uploadingNewAssets[uuid];
                na.bytes_sent = bytesSent;
                na.total_bytes_sent = totalBytesSent;
                na.total_bytes_expected_to_send = totalBytesExpectedToSend;
                MessagingCenter.Send(na, "AssetBytesSent");
            }
        }


        public Dictionary<string, new_asset> GetPendingNewAssetUploads()
        {
            // Live dictionary, not a copy.
            return uploadingNewAssets;
        }

        //End of new asset uploads


        // Support Email Uploads

        public void NotifySupportEmailUploadBegan(string uuid, support_email se)
        {
            // Same add-or-replace-then-broadcast rule as for the other uploads.
            if (!uploadingSupportEmails.ContainsKey(uuid))
            {
                uploadingSupportEmails.Add(uuid, se);
            }
            else
            {
                uploadingSupportEmails[uuid] = se;
            }
            MessagingCenter.Send(uploadingSupportEmails[uuid], "SupportEmailUploadStarted");
        }


        public void NotifySupportEmailUploadCompleted(string uuid)
        {
            // Broadcasts, then removes; unknown uuids are ignored.
            if (uploadingSupportEmails.ContainsKey(uuid))
            {
                MessagingCenter.Send(uploadingSupportEmails[uuid], "SupportEmailUploadCompleted");
                uploadingSupportEmails.Remove(uuid);
            }
        }

        public void NotifySupportEmailUploadCompletedWithError(string uuid, string error_message)
        {
            // The entry stays tracked after an error, with the message attached.
            if (uploadingSupportEmails.ContainsKey(uuid))
            {
                var se = uploadingSupportEmails[uuid];
                se.error_message = error_message;
                MessagingCenter.Send(se, "SupportEmailUploadCompletedWithError");
            }
        }

        public void NotifySupportEmailBytesSent(string uuid, long bytesSent, long totalBytesSent, long totalBytesExpectedToSend)
        {
            // Progress counters are copied onto the tracked email before the broadcast.
            if (uploadingSupportEmails.ContainsKey(uuid))
            {
                var se = uploadingSupportEmails[uuid];
                se.bytes_sent = bytesSent;
                se.total_bytes_sent = totalBytesSent;
                se.total_bytes_expected_to_send = totalBytesExpectedToSend;
                MessagingCenter.Send(se, "SupportEmailBytesSent");
            }
        }


        public Dictionary<string, support_email> GetPendingSupportEmailUploads()
        {
            // Live dictionary, not a copy.
            return uploadingSupportEmails;
        }

        // End of Support Email Uploads

        public void SetMainPage(Xamarin.Forms.Page p)
        {
            // Any NavigationPage whose root is a FlyoutPage sets SurveyInProgress and starts the
            // compass, not only the survey page. A wrapped LoginPage or a bare InitialLoadPage
            // clears the flag and stops the compass.
            MainPage = p;
            if (p is NavigationPage)
            {
                if (((NavigationPage)p).RootPage is FlyoutPage)
                {
                    SurveyInProgress = true;
                    CompassService.GetInstance().StartCompass();
                }
                else
                {
                    SurveyInProgress = false;
                    CompassService.GetInstance().StopCompass();
                }
            }
            else
            {
                SurveyInProgress = false;
                CompassService.GetInstance().StopCompass();
            }
        }

        /// <summary>
        /// Location tracking always starts, but the compass restarts only if the current page set
        /// SurveyInProgress.
        /// </summary>
        protected override void OnStart()
        {
            AppCenter.Start("ios={APP_CENTER_IOS_SECRET};" +
                  "android={APP_CENTER_ANDROID_SECRET}",
                  typeof(Analytics), typeof(Crashes));
            LocationService.GetInstance().StartTrackingLocation();
            if (SurveyInProgress == true)
            {
                CompassService.GetInstance().StartCompass();
            }
        }

        /// <summary>
        /// Both sensors stop while the app is in the background.
        /// </summary>
        protected override void OnSleep()
        {
            LocationService.GetInstance().StopTrackingLocation();
            CompassService.GetInstance().StopCompass();
        }

        /// <summary>
        /// Mirrors OnStart's sensor handling, without starting AppCenter.
        /// </summary>
        protected override void OnResume()
        {
            LocationService.GetInstance().StartTrackingLocation();
            if (SurveyInProgress == true)
            {
                CompassService.GetInstance().StartCompass();
            }
        }
    }
}
