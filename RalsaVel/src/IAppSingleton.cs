/*
 * Provides the app's platform services through one abstract base that each platform head derives
 * from, plus two shared routines built on top of those services. CreateLog and PreloadData both
 * write through the SQLite repository, so SQLiteDB must be assigned before either runs, and
 * CreateLog also reaches it through the static AppSingleton.Instance rather than through the
 * current object. PreloadData drives the abstract file and FTP members: it downloads a snapshot
 * file, reads it into the database, deletes it, and then hands over to the download service for
 * the rest of the sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RalsaVel.DataRepositories;
using RalsaVel.Models;
using RalsaVel.Service;
using RalsaVel.Util;
using SkiaSharp;
using Xamarin.Forms;

namespace RalsaVel
{
    /// <summary>
    /// The platform half of the app: each head derives from this and fills in what only the
    /// platform can do; the shared half lives here.
    /// </summary>
    public abstract class IAppSingleton
    {
        /// <summary>
        /// The length argument taken by ShowToast; each platform head maps it to its own toast
        /// duration.
        /// </summary>
        public enum MyToastLength
        {
            SHORT,
            LENGTH_LONG
        }

        public SQLiteRepository SQLiteDB { get; set; }

        public abstract AppModeType AppMode { get; }

        public void TrackException(Exception e)
        {
            // Sends a handled exception to App Center crash reporting, so the app keeps running
            // after the call.
            Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
        }

        /// <summary>
        /// Writes a logger row, read back by LoggerPage and the troubleshooting file.
        /// </summary>
        public static Task CreateLog(string section, string message, string stacktrace)
        {
            // The insert runs on a thread-pool task, so callers can fire and forget it or await
            // it, as PreloadData's catch block does; the row's time is local time from
            // DateTime.Now.
            return Task.Run(() =>
            {
                AppSingleton.Instance.SQLiteDB.conn.InsertSafe(new logger
                {
                    dt = DateTime.Now,
                    section = section,
                    message = message,
                    stacktrace = stacktrace
                });
            });
        }

        /// <summary>
        /// The first data load: the PO snapshot from FTP once (until "GotFtpData" is set), then the
        /// surveys, the POs changed since and the asset relationships. A failure is logged and
        /// returned with its message.
        /// </summary>
        public async Task<PreloadDataResult> PreloadData()
        {
            try
            {
                string token = await AuthService.GetInstance().GetAuthTokenAsync();
                var ds = DownloadService.GetInstance();

                // A missing or empty setting means the snapshot import has never finished, so an
                // earlier run that failed partway repeats it from the start.
                if (string.IsNullOrEmpty(app_settings.GetValue("GotFtpData")))
                {
                    // Progress goes out under the "UploadProgress" message name, so any page
                    // listening for that name shows these steps.
                    MessagingCenter.Send(new PreloadDataProgress("Getting the site list snapshot…"), "UploadProgress");
                    var credentials = await ds.GetFTPCredentials(token);
                    var snapshot = await ds.GetLastPOSnapshot(token);
                    string dir = GetAbsolutePhotoDirectory("");
                    // DownloadFileFromFTP is synchronous, so it is wrapped in Task.Run to keep the
                    // blocking transfer off the calling thread.
                    await Task.Run(() => DownloadFileFromFTP(snapshot.json_data_path, snapshot.filename, credentials.username, credentials.password, dir));

                    MessagingCenter.Send(new PreloadDataProgress("Saving the site list…"), "UploadProgress");
                    // Only the file-name part of snapshot.filename is kept, e.g.
                    // "exports/pos.json" becomes "pos.json" under the photo root, which is where
                    // the download is read back from.
                    string path = Path.Combine(dir, new FileInfo(snapshot.filename).Name);
                    List<survey_po> pos;
                    using (var reader = ReadFileToStream(path))
                    {
                        pos = (List<survey_po>)new JsonSerializer().Deserialize(reader, typeof(List<survey_po>));
                    }
                    // Holding the shared database lock and using one transaction makes the whole
                    // snapshot commit together or not at all; InsertOrReplace lets a repeated
                    // import overwrite rows with the same key instead of failing on them.
                    lock (SQLiteRepository.DbLockObject)
                    {
                        SQLiteDB.conn.RunInTransaction(() =>
                        {
                            foreach (var po in pos)
                            {
                                SQLiteDB.conn.InsertOrReplace(po);
                            }
                        });
                    }
                    // Cleanup and bookkeeping come after the commit: if any earlier step throws,
                    // the file stays, no sync time is stored and the flag stays unset.
                    DeleteFile(path);
                    // The snapshot's own time becomes the last sync time for "pos", so the
                    // following sync asks only for POs changed after the snapshot was taken.
                    LastSyncTimeUtil.SetLastSyncTimeForUTCDateTime("pos", snapshot.dt);
                    // The flag is set last, so it can only be present once the import has fully
                    // succeeded.
                    app_settings.SetValue("GotFtpData", "Y");
                }

                await ds.SyncAllAsync();
                return new PreloadDataResult { Result = true };
            }
            catch (Exception ex)
            {
                // The full exception text and its stack trace go to the logger table; only the
                // short message is returned to the caller. An exception thrown while logging is
                // not caught here.
                await CreateLog(nameof(PreloadData), ex.ToString(), ex.StackTrace);
                return new PreloadDataResult { Result = false, Message = ex.Message };
            }
        }

        public abstract string GetDatabasePath();
        public abstract string CopyDBToFolder(string folder);
        public abstract void CopyDBFromSqliteDirectory();
        public abstract void CopyDBToPublicPath();
        public abstract void EmailDB();
        public abstract void EmailSupport();
        public abstract void OpenFile(string path);
        public abstract string EncryptString(string str);
        public abstract string DecryptString(string str);
        public abstract string GetRelativePhotoDirectory(string subdir);
        public abstract string GetAbsolutePhotoDirectory(string subdir);
        public abstract void DeleteFile(string path);
        public abstract byte[] FileToByteArray(string path);
        public abstract void CopyFile(string srcPath, string destPath);
        public abstract void SaveBytesToPath(byte[] data, string path);
        public abstract int GetImageOrientation(string absolutePath);
        public abstract string FixLibraryPathiOS(string path);
        public abstract ResizeImageResult ResizeImage(byte[] data, float maxdim);
        public abstract void SaveSKBitmapToPath(SKBitmap bmp, SKEncodedImageFormat format, string path);
        public abstract void WriteJsonFile(string json, string path);
        public abstract void CompressFolder(string folder, string zip_path);
        public abstract bool DirectoryExists(string path);
        public abstract bool FileExists(string path);
        public abstract void ShowToast(string toast, MyToastLength length);
        public abstract string DownloadFileFromFTP(string FtpUrl, string FileNameToDownload, string UserName, string Password, string tempDirPath);
        public abstract string ReadFileToString(string Path);
        public abstract StreamReader ReadFileToStream(string Path);
        public abstract int GetRemainingChargePercent();
        public abstract BatteryStatus GetBatteryStatus();
        public abstract PowerSource GetPowerSource();
        public abstract AppDeviceInfo GetDeviceInfo();
        public abstract string SaveTroubleshootingJsonFile();
        public abstract void UpdateBadgeNumber(object param);
        public abstract string GetTimeZone();
        public abstract void ShareImage(ImageSource source);
        public abstract void ShareImage(string path);
        public abstract string GetPublicSurveyDirectory();
        public abstract bool CopyAllFilesFromOneDirToAnother(string fromDir, string toDir);
        public abstract bool CopyAllFilesFromOneDirToAnotherExcludingEmptyFolders(string fromDir, string toDir);
        public abstract void DeleteEmptyDirectories(string startLocation);
        public abstract Task DeleteExpiredPublicFilesAsync();
        public abstract Task RequestFileWritePermissions();
        public abstract Task StartAndroidUploadService();
    }

    public static class AppSingleton
    {
        /// <summary>
        /// Global service instance; stays null until assigned elsewhere.
        /// </summary>
        public static IAppSingleton Instance;
    }
}
