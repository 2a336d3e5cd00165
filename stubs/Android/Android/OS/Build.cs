// Stand-in for android.os.Build.VERSION (Mono.Android's Android.OS.Build): the phone runs Android 10
// (API 29), which asks for storage, camera and location permissions at run time.
namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }

    public enum BuildVersionCodes
    {
        M = 23,
        Q = 29
    }
}
