/*
 * Android implementation of the app's platform service, covering file and folder work, copies of
 * the local SQLite database, image resizing and EXIF rotation, an FTP download, battery and device
 * details, a troubleshooting export, image sharing, launcher badges, storage permission prompts
 * and cleanup of public survey files. Many members simply forward to FileAccessHelper or
 * EncryptionHelper. Database reads hold SQLiteRepository.DbLockObject, and the static survey
 * queries retry every 100 ms until a read succeeds. Progress and permission results travel over
 * Xamarin.Forms MessagingCenter: the download publishes "FtpDownloadStatus", and the permission
 * prompts wait for a "PermissionRequested" message that clears the shared waitForPermission flag.
 */
using System;
using System.IO;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using SkiaSharp;
using System.Net.Http;
using Xamarin.Essentials;
using ME.Leolin.Shortcutbadger;
using Android.App;
using Android.OS;
using System.Net;
using System.Net.Http.Headers;
using Environment = Android.OS.Environment;
using Path = System.IO.Path;
using System.Reflection;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Platform.Android;
using System.Collections.Generic;
using RalsaVel.DataRepositories;
using SQLite;
using RalsaVel.Models;
using Android.Media;
using Android;
using System.Threading.Tasks;
using AndroidX.Core.Content;
using Newtonsoft.Json;
using System.Linq;
using Android.Content.PM;
using AndroidX.Core.App;
using Android.Net;
using Math = System.Math;
using System.IO.Compression;
using System.Net.NetworkInformation;

namespace RalsaVel.Droid
{
    public class AppSingleton : IAppSingleton
    {
        /// <summary>
        /// EXIF orientation tag values one to eight plus zero for a missing tag.
        /// GetImageOrientation reads them, but only NORMAL and the three pure rotations are turned
        /// into an angle.
        /// </summary>
        private const int ORIENTATION_UNDEFINED = 0;
        private const int ORIENTATION_NORMAL = 1;
        private const int ORIENTATION_FLIP_HORIZONTAL = 2;  // left right reversed mirror
        private const int ORIENTATION_ROTATE_180 = 3;
        private const int ORIENTATION_FLIP_VERTICAL = 4;    // upside down mirror
        private const int ORIENTATION_TRANSPOSE = 5;// flipped about top-left <--> bottom-right axis
        private const int ORIENTATION_ROTATE_90 = 6;// rotate 90 cw to right it
        private const int ORIENTATION_TRANSVERSE = 7;   // flipped about top-right <--> bottom-left axis
        private const int ORIENTATION_ROTATE_270 = 8;// rotate 270 to right it

        /// <summary>
        /// Shared by both permission request methods: set before a prompt, cleared by the
        /// "PermissionRequested" subscriber, and polled every 500 ms while it stays true.
        /// </summary>
        private bool waitForPermission;
        /// <summary>
        /// Request code that both ShareImage overloads pass to StartActivityForResult for the share
        /// chooser.
        /// </summary>
        int ShareImageId = 123;

        /// <summary>
        /// This head is the asset app: it ships UploadNewAssetService and the database with assets.
        /// </summary>
        public override AppModeType AppMode
        {
            get { return AppModeType.RalsaVel; }
        }

        public override string GetDatabasePath()
        {
            return FileAccessHelper.GetLocalFilePath("RalsaVel.db3");
        }

        /// <summary>
        /// Replaces any RalsaVel.db3 already in the folder with a fresh copy of the local database
        /// and returns the destination path. The delete comes first because File.Copy without the
        /// overwrite flag fails when the target exists.
        /// </summary>
        public override string CopyDBToFolder(string folder)
        {
            var dbSrc = GetDatabasePath();
            var db_path = Path.Combine(folder, "RalsaVel.db3");

            if (File.Exists(db_path))
            {
                File.Delete(db_path);
            }

            File.Copy(dbSrc, db_path);

            return db_path;
        }

        /// <summary>
        /// Overwrites the local database with the database embedded in the assembly as a manifest
        /// resource. Any current file is deleted first, so local data that is not in the embedded
        /// copy is lost.
        /// </summary>
        public override void CopyDBFromSqliteDirectory()
        {
            var db_path = GetDatabasePath();
            if (File.Exists(db_path))
            {
                File.Delete(db_path);
            }
            byte[] data;
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalsaVel.Droid.Sqlite.ZalveFenSqliteWithAssets.db3"))
            {
                long size = input.Length;
                data = new byte[size];
                input.Read(data, 0, (int)size);
            }

            // Write the data to the file, then close it.
            File.WriteAllBytes(db_path, data);

        }
        public override void CopyDBToPublicPath()
        {
            FileAccessHelper.CopyDBToPublicPath();
        }

        public override void EmailDB()
        {
            FileAccessHelper.EmailDB();
        }

        /// <summary>
        /// Builds a new troubleshooting JSON file with SaveTroubleshootingJsonFile and hands its
        /// path to the email helper.
        /// </summary>
        public override void EmailSupport()
        {
            FileAccessHelper.EmailJsonFile(SaveTroubleshootingJsonFile());
        }
        public override void OpenFile(string path)
        {
            FileAccessHelper.OpenFile(path);
        }
        public override string EncryptString(string str)
        {
            return EncryptionHelper.Encrypt(str);
        }

        public override string DecryptString(string str)
        {
            return EncryptionHelper.Decrypt(str);
        }

        public override string GetRelativePhotoDirectory(string subdir)
        {
            return FileAccessHelper.GetRelativePhotoDirectory(subdir);
        }

        public override string GetAbsolutePhotoDirectory(string subdir)
        {
            return FileAccessHelper.GetAbsolutePhotoDirectory(subdir);
        }

        public override void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public override byte[] FileToByteArray(string path)
        {
            return File.ReadAllBytes(path);
        }

        public override void CopyFile(string srcPath, string destPath)
        {
            File.Copy(srcPath, destPath);
        }

        public override void SaveBytesToPath(byte[] data, string path)
        {
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Turns the EXIF orientation of the file into a clockwise angle. For example, tag 6 gives
        /// 90 and tag 8 gives 270. A missing tag and every mirrored or transposed value (2, 4, 5,
        /// 7) fall through the switch and leave the angle at 0.
        /// </summary>
        public override int GetImageOrientation(string absolutePath)
        {
            ExifInterface exif = new ExifInterface(absolutePath);
            var orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, ORIENTATION_UNDEFINED);

            var rotationAngle = 0;
            switch (orientation)
            {
                case ORIENTATION_ROTATE_90:
                    rotationAngle = 90;
                    break;
                case ORIENTATION_ROTATE_180:
                    rotationAngle = 180;
                    break;
                case ORIENTATION_ROTATE_270:
                    rotationAngle = 270;
                    break;
                case ORIENTATION_NORMAL:
                    rotationAngle = 0;
                    break;
            }

            return rotationAngle;
        }

        /// <summary>
        /// Android paths need no adjusting, so the path is returned as given.
        /// </summary>
        public override string FixLibraryPathiOS(string path)
        {
            return path;
        }

        /// <summary>
        /// Scales the image so that its longer side is at most maxdim while keeping the aspect
        /// ratio, then re-encodes it as JPEG at quality 100. For example, 4000x3000 with maxdim
        /// 1000 gives multFactor 0.25 and a 1000x750 result. An image already within maxdim keeps
        /// its size but is still re-encoded.
        /// </summary>
        public override ResizeImageResult ResizeImage(byte[] data, float maxdim)
        {
            // Load the bitmap   
            Bitmap originalImage = BitmapFactory.DecodeByteArray(data, 0, data.Length);
            float originalWidth = originalImage.Width;
            float originalHeight = originalImage.Height;

            float multFactor = 1.0F;
            // A square image takes the else branch and is limited by its height, which equals its
            // width.
            if (originalWidth > originalHeight)
            {
                if (originalWidth > maxdim)
                {
                    multFactor = maxdim / originalWidth;
                    originalWidth = maxdim;
                    originalHeight = originalHeight * multFactor;
                }
            }
            else
            {
                if (originalHeight > maxdim)
                {
                    multFactor = maxdim / originalHeight;
                    originalHeight = maxdim;
                    originalWidth = originalWidth * multFactor;
                }
            }
            // Resize the bitmap
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)originalWidth, (int)originalHeight, false);
            using (var stream = new System.IO.MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, 100, stream);
                var result = new ResizeImageResult() { data = stream.ToArray(), width = resizedImage.Width, height = resizedImage.Height };
                // Both bitmaps' pixels are freed at once rather than left to the collector.
                resizedImage.Recycle();
                originalImage.Recycle();
                return result;
            }
        }

        /// <summary>
        /// Replaces any file at path with the bitmap encoded as JPEG at quality 100.
        /// </summary>
        public override void SaveSKBitmapToPath(SKBitmap bmp, SKEncodedImageFormat format, string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (var image = SKImage.FromBitmap(bmp))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 100))
            {
                // save the data to a stream
                using (var stream = File.Create(path))
                {
                    data.SaveTo(stream);
                }
            }
        }
        public override void WriteJsonFile(string json, string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.WriteAllText(path, json);
        }
        /// <summary>
        /// CreateFromDirectory throws if the zip file already exists, so an old archive is removed
        /// first. Passing true stores entries under the folder's own name instead of at the archive
        /// root.
        /// </summary>
        public override void CompressFolder(string folder, string zip_path)
        {
            if (File.Exists(zip_path))
            {
                File.Delete(zip_path);
            }
            System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip_path, CompressionLevel.Fastest, true);
        }

        public override bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public override bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public override void ShowToast(string toast, IAppSingleton.MyToastLength length)
        {
            // Any length other than LONG becomes a short toast.
            Android.Widget.ToastLength len = length == IAppSingleton.MyToastLength.LENGTH_LONG ? Android.Widget.ToastLength.Long : Android.Widget.ToastLength.Short;
            Android.Widget.Toast.MakeText(Xamarin.Forms.Forms.Context, toast, len).Show();
        }

        /// <summary>
        /// Downloads FtpUrl/FileNameToDownload in binary mode into tempDirPath and returns the
        /// server's status description. Only the last path segment of FileNameToDownload is used
        /// for the local name, so "a/b/c.zip" is saved as tempDirPath/c.zip, and any older file
        /// with that name is deleted first.
        /// </summary>
        public override string DownloadFileFromFTP(string FtpUrl, string FileNameToDownload, string UserName, string Password, string tempDirPath)
        {
            string result = "";
            var realFileName = (new FileInfo(FileNameToDownload)).Name;
            string destPath = tempDirPath + "/" + realFileName;
            if (File.Exists(destPath))
            {
                File.Delete(destPath);
            }
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(string.Format("{0}/{1}", FtpUrl, FileNameToDownload));
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = new NetworkCredential(UserName, Password);
            request.UseBinary = true;
            request.Proxy = null;
            try
            {
                var bytesDownloaded = 0L;
                FtpDownloadStatus status = new FtpDownloadStatus
                {
                    filename = realFileName,
                    bytes_downloaded = bytesDownloaded
                };
                // A first status with zero bytes is published before the connection opens, so
                // listeners learn the file name at once.
                MessagingCenter.Send(status, "FtpDownloadStatus");
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(destPath, FileMode.Create))
                {
                    var buffer = new byte[16384];
                    // Each chunk's byte count is added once it is written, so the total counts
                    // every chunk, the first included.
                    var bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    int count = 0;
                    while (bytesRead > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);
                        bytesDownloaded += bytesRead;
                        bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                        count++;
                        // Progress is published every 200 reads, which is at most 200 x 16384 =
                        // 3,276,800 bytes between messages. No message is sent after the loop, so
                        // a file that needs fewer than 200 reads produces only the zero-byte
                        // status.
                        if (count % 200 == 0)
                        {
                            status = new FtpDownloadStatus
                            {
                                filename = realFileName,
                                bytes_downloaded = bytesDownloaded
                            };
                            MessagingCenter.Send(status, "FtpDownloadStatus");
                        }
                    }
                    result = response.StatusDescription;
                    fileStream.Close();
                    responseStream.Close();
                }

            }

            catch (Exception e1)
            {
                // Any failure from the request or the file write is passed back to the caller.
                throw e1;
            }
            return result;
        }
        /// <summary>
        /// Reads the whole file as text and closes the reader before returning.
        /// </summary>
        public override string ReadFileToString(string Path)
        {
            string body = "";
            using (System.IO.StreamReader file = new System.IO.StreamReader(Path))
            {
                body = file.ReadToEnd();
            }
            return body;
        }
        /// <summary>
        /// The caller owns the returned reader and must dispose it.
        /// </summary>
        public override System.IO.StreamReader ReadFileToStream(string Path)
        {
            return new System.IO.StreamReader(Path);
        }


        /// <summary>
        /// Reads the sticky battery broadcast: registering a null receiver returns the last
        /// ACTION_BATTERY_CHANGED intent without subscribing. The result is level scaled to a
        /// percentage and rounded down, so level 3 of scale 4 gives 75. Any exception, such as a
        /// null intent, gives -1.
        /// </summary>
        public override int GetRemainingChargePercent()
        {
            try
            {
                using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
                using (var battery = Android.App.Application.Context.RegisterReceiver(null, filter))
                {
                    var level = battery.GetIntExtra(BatteryManager.ExtraLevel, -1);
                    var scale = battery.GetIntExtra(BatteryManager.ExtraScale, -1);

                    return (int)Math.Floor(level * 100d / scale);
                }
            }

            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Maps the sticky battery broadcast to the app's BatteryStatus. A charger connected over
        /// USB, AC or wireless gives Charging before the status extra is checked, so a full battery
        /// on a charger reports Charging and not Full.
        /// </summary>
        public override BatteryStatus GetBatteryStatus()
        {
            try
            {
                using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
                using (var battery = Android.App.Application.Context.RegisterReceiver(null, filter))
                {
                    var status = battery.GetIntExtra(BatteryManager.ExtraStatus, -1);
                    var chargePlug = battery.GetIntExtra(BatteryManager.ExtraPlugged, -1);
                    var usbCharge = chargePlug == (int)BatteryPlugged.Usb;
                    var acCharge = chargePlug == (int)BatteryPlugged.Ac;
                    var wirelessCharge = chargePlug == (int)BatteryPlugged.Wireless;

                    var isPluggedIn = usbCharge || acCharge || wirelessCharge;

                    if (isPluggedIn)
                        return BatteryStatus.Charging;

                    // Reached only when no charger is connected. Unknown or missing status values,
                    // including the -1 default, become Unknown, and so does any exception.
                    switch (status)
                    {
                        case (int)Android.OS.BatteryStatus.Charging:
                            return BatteryStatus.Charging;
                        case (int)Android.OS.BatteryStatus.Discharging:
                            return BatteryStatus.Discharging;
                        case (int)Android.OS.BatteryStatus.Full:
                            return BatteryStatus.Full;
                        case (int)Android.OS.BatteryStatus.NotCharging:
                            return BatteryStatus.NotCharging;
                        default:
                            return BatteryStatus.Unknown;
                    }
                }
            }
            catch
            {
                return BatteryStatus.Unknown;
            }
        }

        /// <summary>
        /// Reports which charger feeds the device, or Battery when none is connected. Unlike the
        /// other two battery methods it rethrows errors, so GetDeviceInfo can throw through this
        /// call.
        /// </summary>
        public override PowerSource GetPowerSource()
        {
            try
            {
                using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
                using (var battery = Android.App.Application.Context.RegisterReceiver(null, filter))
                {
                    var status = battery.GetIntExtra(BatteryManager.ExtraStatus, -1);
                    var chargePlug = battery.GetIntExtra(BatteryManager.ExtraPlugged, -1);
                    var usbCharge = chargePlug == (int)BatteryPlugged.Usb;
                    var acCharge = chargePlug == (int)BatteryPlugged.Ac;
                    var wirelessCharge = chargePlug == (int)BatteryPlugged.Wireless;

                    var isPluggedIn = usbCharge || acCharge || wirelessCharge;

                    if (!isPluggedIn)
                        return PowerSource.Battery;

                    if (usbCharge)
                        return PowerSource.Usb;

                    if (acCharge)
                        return PowerSource.Ac;

                    if (wirelessCharge)
                        return PowerSource.Wireless;

                    // Reached only if isPluggedIn were true with none of the three flags set,
                    // which the checks above rule out.
                    return PowerSource.Other;
                }
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// Collects the user's email (null when there is no user), the three battery readings as
        /// enum names, and device and app details from the DeviceInfo plugin.
        /// </summary>
        public override AppDeviceInfo GetDeviceInfo()
        {
            return new AppDeviceInfo
            {
                Email = SQLiteDB.GetUser()?.email,
                BatteryLevel = GetRemainingChargePercent(),
                BatteryState = Enum.GetName(typeof(BatteryStatus), GetBatteryStatus()),
                PowerSource = Enum.GetName(typeof(PowerSource), GetPowerSource()),
                Model = Plugin.DeviceInfo.CrossDeviceInfo.Current.Model,
                Manufacturer = Plugin.DeviceInfo.CrossDeviceInfo.Current.Manufacturer,
                Name = Plugin.DeviceInfo.CrossDeviceInfo.Current.DeviceName,
                Version = Plugin.DeviceInfo.CrossDeviceInfo.Current.Version,
                VersionNumber = Plugin.DeviceInfo.CrossDeviceInfo.Current.VersionNumber.ToString(),
                AppVersion = Plugin.DeviceInfo.CrossDeviceInfo.Current.AppVersion,
                AppBuild = Plugin.DeviceInfo.CrossDeviceInfo.Current.AppBuild,
                Platform = Enum.GetName(typeof(Plugin.DeviceInfo.Abstractions.Platform), Plugin.DeviceInfo.CrossDeviceInfo.Current.Platform),
                Idiom = Enum.GetName(typeof(Plugin.DeviceInfo.Abstractions.Idiom), Plugin.DeviceInfo.CrossDeviceInfo.Current.Idiom)
            };
        }
        /// <summary>
        /// Writes device info, all settings and sync times, plus the twenty newest download sync
        /// rows, logs and surveys, to a new ti_&lt;ticks&gt;.json file in public storage and
        /// returns its path. Device info is gathered before the lock is taken; the table reads run
        /// inside DbLockObject so they do not overlap other locked database work.
        /// </summary>
        public override string SaveTroubleshootingJsonFile()
        {
            TroubleshootingInfo ti = new TroubleshootingInfo();
            ti.DeviceInfo = GetDeviceInfo();
            lock (SQLiteRepository.DbLockObject)
            {
                ti.AppSettings = SQLiteDB.conn.Table<app_settings>().ToList();
                ti.LastSyncTimes = SQLiteDB.conn.Table<last_sync_time>().ToList();
                ti.LastTwentyDownloadSyncFailures = SQLiteDB.conn.Query<download_sync>("select * from download_sync order by start_time desc limit 20;");
                ti.LastTwentyLogs = SQLiteDB.conn.Query<logger>("select * from logger order by dt desc limit 20;");
                ti.LastTwentySurveys = SQLiteDB.conn.Query<ralsavel_visit_survey>("select * from ralsavel_visit_survey order by start_datetime desc limit 20;");
            }
            // DateTime.Now.Ticks makes each export's name unique in practice, so earlier exports
            // are left in place.
            var fileName = "ti_" + DateTime.Now.Ticks.ToString() + ".json";
            var path = FileAccessHelper.GetPublicPathForFilename(fileName);
            WriteJsonFile(JsonConvert.SerializeObject(ti), path);

            return path;
        }
        /// <summary>
        /// Instance entry point that ignores its argument and runs the static badge update without
        /// waiting for it.
        /// </summary>
        public override void UpdateBadgeNumber(object param)
        {
            UpdateBadgeNumber();
        }
        /// <summary>
        /// Sets the launcher badge to the number of surveys that are not cancelled, have no
        /// ws_end_ts, have a positive end_datetime and have a zip_path. async void means callers
        /// cannot await it, and the outer catch discards any error, including one from
        /// ShortcutBadger.
        /// </summary>
        public static async void UpdateBadgeNumber()
        {
            try
            {
                int pending_survey_uploads = 0;
                var repo = new SQLiteRepository(FileAccessHelper.GetDatabasePath());
                bool gotValue = false;
                // A failed read, for example while the database is busy, is retried after 100 ms
                // with no limit on attempts, so the badge is only set once a read succeeds.
                while (!gotValue)
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            lock (SQLiteRepository.DbLockObject)
                            {
                                pending_survey_uploads = repo.conn.Table<ralsavel_visit_survey>().Where(c => c.is_cancelled == false && c.ws_end_ts == null && c.end_datetime > 0 && c.zip_path != null).ToList().Count;
                                gotValue = true;
                            }
                        });
                    }
                    catch (Exception)
                    {
                        await Task.Delay(100);
                    }
                }

                ShortcutBadger.ApplyCount(MainActivity.Instance, pending_survey_uploads);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Returns the Java default time zone ID, such as "America/New_York".
        /// </summary>
        public override string GetTimeZone()
        {
            return Java.Util.TimeZone.Default.ID;
        }
        /// <summary>
        /// Shares an image through the system chooser. The image is loaded into a bitmap, written
        /// as JPEG at quality 100 to Public/_temp_icon.jpg on external storage, and exposed through
        /// the app's FileProvider. async void means the caller is not told when the chooser opens
        /// or if loading fails.
        /// </summary>
        public override async void ShareImage(ImageSource source)
        {
            Android.Content.Intent share = new Android.Content.Intent(Android.Content.Intent.ActionSend);
            share.SetType("image/jpeg");

            ImageLoaderSourceHandler handler = new ImageLoaderSourceHandler();

            Bitmap bmp = await handler.LoadImageAsync(source, MainActivity.Instance);

            var basePath = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Public");
            Java.IO.File publicDirectory = new Java.IO.File(basePath);

            if (!publicDirectory.Exists())
            {
                publicDirectory.Mkdir();
            }

            // Both ShareImage overloads use this one temp file name, so each share replaces the
            // file from the one before.
            Java.IO.File temp = new Java.IO.File(System.IO.Path.Combine(basePath, "_temp_icon.jpg"));
            if (temp.Exists())
            {
                temp.Delete();
            }
            using (var os = new System.IO.FileStream(temp.AbsolutePath, System.IO.FileMode.Create))
            {
                bmp.Compress(Bitmap.CompressFormat.Jpeg, 100, os);
            }

            // The authority must match the package name plus ".fileprovider", as declared for the
            // app's FileProvider; a file outside that provider's configured paths cannot be given
            // a URI.
            Android.Net.Uri photoURI = AndroidX.Core.Content.FileProvider.GetUriForFile(MainActivity.Instance, Android.App.Application.Context.PackageName + ".fileprovider", temp);
            share.PutExtra(Android.Content.Intent.ExtraStream, photoURI);
            // This grants the receiving app read access to the content URI, which comes from the
            // app's FileProvider and is not readable by other apps without it.
            share.SetFlags(ActivityFlags.GrantReadUriPermission);

            // Show the share sheet.
            Intent chooserIntent = Intent.CreateChooser(share, "Share via");
            MainActivity.Instance.StartActivityForResult(chooserIntent, ShareImageId);
        }

        /// <summary>
        /// Shares an existing file by copying its bytes unchanged into the shared temp file, then
        /// sending it through the same FileProvider and chooser steps as the ImageSource overload.
        /// The MIME type is image/jpeg whatever the file holds.
        /// </summary>
        public override void ShareImage(string path)
        {

            Android.Content.Intent share = new Android.Content.Intent(Android.Content.Intent.ActionSend);
            share.SetType("image/jpeg");

            var basePath = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Public");
            Java.IO.File publicDirectory = new Java.IO.File(basePath);

            if (!publicDirectory.Exists())
            {
                publicDirectory.Mkdir();
            }
            Java.IO.File temp = new Java.IO.File(System.IO.Path.Combine(basePath, "_temp_icon.jpg"));

            if (temp.Exists())
            {
                temp.Delete();
            }
            Java.IO.InputStream input = null;
            Java.IO.OutputStream output = null;
            // Copies in 1024-byte chunks; the finally block closes both streams even if the copy
            // throws.
            try
            {
                input = new Java.IO.FileInputStream(path);
                output = new Java.IO.FileOutputStream(temp);
                byte[] buffer = new byte[1024];
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    output.Write(buffer, 0, read);
                }
            }
            finally
            {
                input?.Close();
                output?.Close();

            }
            Android.Net.Uri photoURI = AndroidX.Core.Content.FileProvider.GetUriForFile(MainActivity.Instance, Android.App.Application.Context.PackageName + ".fileprovider", temp);
            share.PutExtra(Android.Content.Intent.ExtraStream, photoURI);
            share.SetFlags(ActivityFlags.GrantReadUriPermission);

            // Show the share sheet.
            Intent chooserIntent = Intent.CreateChooser(share, "Share via");
            MainActivity.Instance.StartActivityForResult(chooserIntent, ShareImageId);
        }

        /// <summary>
        /// Deletes a folder depth-first, since a directory must be empty before File.Delete removes
        /// it. ListFiles returns null for a non-directory or on an I/O error; in that case only the
        /// final Delete is attempted.
        /// </summary>
        public static void DeleteFolder(Java.IO.File folder)
        {
            var files = folder.ListFiles();
            if (files != null)
                foreach (var f in files)
                {
                    if (f.IsDirectory)
                        DeleteFolder(f);
                    else
                        f.Delete();
                }
            folder.Delete();
        }
        public override string GetPublicSurveyDirectory()
        {
            return FileAccessHelper.GetPublicSurveyDirectory();
        }

        /// <summary>
        /// Mirrors fromDir into toDir after wiping toDir, and overwrites files of the same name.
        /// Target paths are built by replacing the fromDir text inside each source path. Without
        /// write permission it returns false and leaves everything as it is.
        /// </summary>
        public override bool CopyAllFilesFromOneDirToAnother(string fromDir, string toDir)
        {
            if (!MainActivity.Instance.CheckPermission(Android.Manifest.Permission.WriteExternalStorage))
            {
                return false;
            }

            if (Directory.Exists(toDir))
            {
                DeleteFolder(new Java.IO.File(toDir));
            }
            Directory.CreateDirectory(toDir);

            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(fromDir, "*",
                SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(fromDir, toDir));

            //Copy all the files
            foreach (string newPath in Directory.GetFiles(fromDir, "*.*",
                SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(fromDir, toDir), true);

            return true;
        }

        /// <summary>
        /// Like CopyAllFilesFromOneDirToAnother, but a subdirectory is only created when its
        /// subtree holds at least one file that does not end in .json. A file is copied only when
        /// its target directory exists, so files inside skipped subtrees are dropped.
        /// </summary>
        public override bool CopyAllFilesFromOneDirToAnotherExcludingEmptyFolders(string fromDir, string toDir)
        {
            if (!MainActivity.Instance.CheckPermission(Android.Manifest.Permission.WriteExternalStorage))
            {
                return false;
            }

            if (Directory.Exists(toDir))
            {
                DeleteFolder(new Java.IO.File(toDir));
            }
            Directory.CreateDirectory(toDir);

            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(fromDir, "*",
                SearchOption.AllDirectories))
            {
                // Example: a folder holding only a.json is not created and a.json is not copied; a
                // folder holding b.jpg and b.json is created and both files are copied. Files
                // directly in fromDir are always copied, because toDir itself exists.
                var fileList = Directory.EnumerateFiles(dirPath, "*", SearchOption.AllDirectories).ToList();
                if (fileList.Count != 0)
                {
                    var list = fileList.Where(c => c.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (list.Count != fileList.Count)
                        Directory.CreateDirectory(dirPath.Replace(fromDir, toDir));
                }
            }
            //Copy all the files
            foreach (string newPath in Directory.GetFiles(fromDir, "*.*",
                SearchOption.AllDirectories))
            {
                var fullPath = newPath.Replace(fromDir, toDir);
                if (Directory.Exists(Path.GetDirectoryName(fullPath)))
                    File.Copy(newPath, fullPath, true);
            }

            return true;
        }
        /// <summary>
        /// Removes empty directories below startLocation, never startLocation itself. Children are
        /// handled before their parent is checked, so a chain of directories that holds nothing
        /// collapses from the bottom up.
        /// </summary>
        public override void DeleteEmptyDirectories(string startLocation)
        {
            foreach (var directory in Directory.GetDirectories(startLocation))
            {
                DeleteEmptyDirectories(directory);
                if (Directory.GetFiles(directory).Length == 0 &&
                    Directory.GetDirectories(directory).Length == 0)
                {
                    Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// Deletes files under the public survey directory whose creation time is older than the
        /// retention setting, then removes directories left empty. Read and then write permission
        /// are requested first, and each request waits until the permission is granted. Errors
        /// inside the background work are logged, not thrown.
        /// </summary>
        public override async Task DeleteExpiredPublicFilesAsync()
        {
            await RequestFileReadPermissions();
            await RequestFileWritePermissions();
            await Task.Run(async () =>
            {
                try
                {
                    var publicSurveyDir = GetPublicSurveyDirectory();
                    // 1) Week
                    // 2) Month
                    // 3) Forever
                    var savePhotosInPublicStorage = app_settings.GetIntValue("SavePhotosInPublicStorage") ?? (int)SecondsInPublicStorage.Week;
                    // A value outside 0 to Month, such as a larger one, skips deletion completely.
                    // A value in range that is neither Week nor Month leaves the cutoff at the
                    // current time, so every file created before now is deleted.
                    if (savePhotosInPublicStorage >= 0 && savePhotosInPublicStorage <= (int)SecondsInPublicStorage.Month)
                    {
                        if (!Directory.Exists(publicSurveyDir))
                        {
                            return;
                        }
                        DateTime expireDate = DateTime.Now;
                        if (savePhotosInPublicStorage == (int)SecondsInPublicStorage.Week)
                        {
                            // Week keeps files from the last 7 days; Month, below, keeps 30 days.
                            expireDate = expireDate.AddDays(-7);
                        }
                        else if (savePhotosInPublicStorage == (int)SecondsInPublicStorage.Month)
                        {
                            expireDate = expireDate.AddDays(-30);
                        }
                        // iterate over files in directory and delete files whose creation date is before the expiry date
                        var pub_files = Directory.EnumerateFiles(publicSurveyDir, "*", SearchOption.AllDirectories);
                        foreach (var public_file in pub_files)
                        {
                            var fileInfo = new FileInfo(public_file);
                            if (fileInfo.CreationTime < expireDate)
                            {
                                DeleteFile(public_file);
                            }
                        }
                        DeleteEmptyDirectories(publicSurveyDir);
                    }
                }
                catch (Exception e)
                {
                    await CreateLog("DeleteExpiredPublicFilesAsync", e.ToString(), e.StackTrace);
                }
            });
        }

        /// <summary>
        /// On Android 6.0 and later, prompts for write access again and again until it is granted.
        /// Each prompt sets waitForPermission, and the loop polls every 500 ms until the
        /// "PermissionRequested" message clears it. It never returns while the user keeps refusing.
        /// The subscription is removed once permission is held.
        /// </summary>
        public override async Task RequestFileWritePermissions()
        {
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                MessagingCenter.Subscribe<PermissionRequestResult>(this, "PermissionRequested", (pr) =>
                {
                    waitForPermission = false;
                });
                while (!MainActivity.Instance.CheckPermission(Android.Manifest.Permission.WriteExternalStorage))
                {
                    waitForPermission = true;
                    MainActivity.Instance.EnablePermission(Android.Manifest.Permission.WriteExternalStorage, "Hello! The app needs to be able to write to your SD card to save checklist data.");

                    while (waitForPermission) await Task.Delay(500);
                }
                MessagingCenter.Unsubscribe<PermissionRequestResult>(this, "PermissionRequested");
            }
        }
        /// <summary>
        /// The same prompt-and-wait loop as RequestFileWritePermissions, for read access. Both use
        /// the same flag and message subscription on this instance, so they must not run at the
        /// same time.
        /// </summary>
        private async Task RequestFileReadPermissions()
        {
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                MessagingCenter.Subscribe<PermissionRequestResult>(this, "PermissionRequested", (pr) =>
                {
                    waitForPermission = false;
                });
                while (!MainActivity.Instance.CheckPermission(Android.Manifest.Permission.ReadExternalStorage))
                {
                    waitForPermission = true;
                    MainActivity.Instance.EnablePermission(Android.Manifest.Permission.ReadExternalStorage, "Hello! The app needs to be able to read from your SD card to access checklist data.");

                    while (waitForPermission) await Task.Delay(500);
                }
                MessagingCenter.Unsubscribe<PermissionRequestResult>(this, "PermissionRequested");
            }
        }

        /// <summary>
        /// Returns the surveys that match the badge count's filter, in table order. Like
        /// UpdateBadgeNumber, it retries every 100 ms until the read succeeds.
        /// </summary>
        public static async Task<List<ralsavel_visit_survey>> GetPendingSurveyUploads()
        {
            var pendingSurveyUploads = new List<ralsavel_visit_survey>();
            var repo = new SQLiteRepository(FileAccessHelper.GetDatabasePath());

            bool gotValue = false;
            while (!gotValue)
            {
                try
                {
                    await Task.Run(() =>
                    {
                        lock (SQLiteRepository.DbLockObject)
                        {
                            pendingSurveyUploads = repo.conn.Table<ralsavel_visit_survey>()
                            .Where(c => c.is_cancelled == false
                            && c.ws_end_ts == null
                            && c.end_datetime > 0
                            && c.zip_path != null)
                            .ToList();

                            gotValue = true;
                        }
                    });
                }
                catch (Exception)
                {
                    await Task.Delay(100);
                }
            }

            return pendingSurveyUploads;
        }
        /// <summary>
        /// The same query and retry loop as GetPendingSurveyUploads, but sorted by end_datetime
        /// ascending, so the earliest finished survey comes first.
        /// </summary>
        public static async Task<List<ralsavel_visit_survey>> GetSurveysToUploadAsync()
        {
            var pendingSurveyUploads = new List<ralsavel_visit_survey>();
            var repo = new SQLiteRepository(FileAccessHelper.GetDatabasePath());

            bool gotValue = false;
            while (!gotValue)
            {
                try
                {
                    await Task.Run(() =>
                    {
                        lock (SQLiteRepository.DbLockObject)
                        {
                            pendingSurveyUploads = repo.conn.Table<ralsavel_visit_survey>()
                            .Where(c => c.is_cancelled == false
                            && c.ws_end_ts == null
                            && c.end_datetime > 0
                            && c.zip_path != null)
                            .OrderBy(c => c.end_datetime)
                            .ToList();

                            gotValue = true;
                        }
                    });
                }
                catch (Exception)
                {
                    await Task.Delay(100);
                }
            }

            return pendingSurveyUploads;
        }

        /// <summary>
        /// Starts UploadService only when it is not already running. A failure to start is logged
        /// and not rethrown.
        /// </summary>
        public override async Task StartAndroidUploadService()
        {
            try
            {
                if (!UploadService.IsRunning(Forms.Context))
                {
                    Forms.Context.StartService(new Intent(Forms.Context, typeof(UploadService)));
                }
            }
            catch (Exception e1)
            {
                await CreateLog("StartAndroidUploadService", e1.ToString(), e1.StackTrace);
            }
        }
    }
}
