using System;
using System.IO;
using Android.Content;
using AndroidX.Core.Content;
using Environment = Android.OS.Environment;

namespace RalsaVel.Droid
{
    /// <summary>
    /// Where the app keeps its files on the phone, and the intents that hand a file to another app.
    /// The database lives in the private files dir; photos, survey folders and their zips in the
    /// app's folder on external storage; copies meant for the user in the shared "Public" folder.
    /// </summary>
    public static class FileAccessHelper
    {
        private const string DatabaseFileName = "RalsaVel.db3";

        /// <summary>
        /// A file in the app's private files dir.
        /// </summary>
        public static string GetLocalFilePath(string filename)
        {
            return Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, filename);
        }

        public static string GetDatabasePath()
        {
            return GetLocalFilePath(DatabaseFileName);
        }

        /// <summary>
        /// The photo folder as the camera takes it: relative to the camera's own pictures folder.
        /// </summary>
        public static string GetRelativePhotoDirectory(string subdir)
        {
            return subdir ?? "";
        }

        /// <summary>
        /// The app's photo folder on external storage, created on call. "" is its root, where the
        /// zips go; each survey has a subfolder named by its uuid.
        /// </summary>
        public static string GetAbsolutePhotoDirectory(string subdir)
        {
            var dir = Path.Combine(Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath, "Photos", subdir ?? "");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The shared folder on external storage that the user and other apps can read; ShareImage
        /// writes there too.
        /// </summary>
        public static string GetPublicDirectory()
        {
            var dir = Path.Combine(Environment.ExternalStorageDirectory.AbsolutePath, "Public");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetPublicPathForFilename(string filename)
        {
            return Path.Combine(GetPublicDirectory(), filename);
        }

        /// <summary>
        /// Where survey photos are copied for the user. Not created here: callers check whether it
        /// exists.
        /// </summary>
        public static string GetPublicSurveyDirectory()
        {
            return Path.Combine(GetPublicDirectory(), "Surveys");
        }

        /// <summary>
        /// Copies the database to the public folder, replacing an earlier copy.
        /// </summary>
        public static void CopyDBToPublicPath()
        {
            File.Copy(GetDatabasePath(), GetPublicPathForFilename(DatabaseFileName), true);
        }

        /// <summary>
        /// Sends a copy of the database with the user's e-mail app.
        /// </summary>
        public static void EmailDB()
        {
            var path = GetPublicPathForFilename("RalsaVel_" + DateTime.Now.Ticks + ".db3");
            File.Copy(GetDatabasePath(), path, true);
            EmailFile(path, "application/octet-stream", "Vantage Point database");
        }

        /// <summary>
        /// Sends the troubleshooting file with the user's e-mail app.
        /// </summary>
        public static void EmailJsonFile(string path)
        {
            EmailFile(path, "application/json", "Vantage Point troubleshooting information");
        }

        /// <summary>
        /// Opens the file in the app the user picks for its type.
        /// </summary>
        public static void OpenFile(string path)
        {
            var context = MainActivity.Instance ?? Android.App.Application.Context;
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(GetUriForFile(path), "*/*");
            intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
            context.StartActivity(intent);
        }

        private static void EmailFile(string path, string mimeType, string subject)
        {
            var context = MainActivity.Instance ?? Android.App.Application.Context;
            var email = new Intent(Intent.ActionSend);
            email.SetType(mimeType);
            email.PutExtra(Intent.ExtraSubject, subject);
            email.PutExtra(Intent.ExtraStream, GetUriForFile(path));
            email.SetFlags(ActivityFlags.GrantReadUriPermission);
            var chooser = Intent.CreateChooser(email, "Send email");
            chooser.AddFlags(ActivityFlags.NewTask);
            context.StartActivity(chooser);
        }

        /// <summary>
        /// A content:// uri from the app's FileProvider, declared in the manifest with
        /// @xml/file_paths.
        /// </summary>
        private static Android.Net.Uri GetUriForFile(string path)
        {
            var context = Android.App.Application.Context;
            return FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", new Java.IO.File(path));
        }
    }
}
