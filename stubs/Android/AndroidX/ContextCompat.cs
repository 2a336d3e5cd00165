// Stand-in for AndroidX's ContextCompat and ActivityCompat (AndroidX.Core.Content, AndroidX.Core.App):
// checking and asking for run-time permissions. A permission the manifest declares is granted when asked
// for (Stubs.AndroidSystem), the others are denied.
using Android.App;
using Android.Content;
using Android.Content.PM;
using Stubs;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return AndroidSystem.CheckPermission(permission);
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>Asks the user; the answer comes to the activity's OnRequestPermissionsResult later.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            AndroidSystem.RequestPermissions(activity, permissions, requestCode);
        }

        /// <summary>True once the user has refused the permission, as Android says then.</summary>
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
        {
            return AndroidSystem.WasRefused(permission);
        }
    }
}
