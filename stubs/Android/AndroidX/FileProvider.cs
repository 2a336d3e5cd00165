// Stand-in for AndroidX's FileProvider (AndroidX.Core.Content): a content:// uri for a file of the app,
// for the provider the manifest declares with its authority and the folders of its @xml paths file.
using System;
using Android.Content;
using Stubs;

namespace AndroidX.Core.Content
{
    public class FileProvider
    {
        /// <summary>
        /// content://AUTHORITY/NAME/PATH, NAME being the paths entry whose folder holds the file; throws
        /// as Android does when no provider has the authority or no entry holds the file.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var provider = AndroidSystem.Manifest.FindProvider(authority);
            if (provider == null)
            {
                throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            }
            var uri = AndroidSystem.ContentUriForFile(provider, authority, file.AbsolutePath);
            if (uri == null)
            {
                throw new ArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
            }
            return Android.Net.Uri.Parse(uri);
        }
    }
}
