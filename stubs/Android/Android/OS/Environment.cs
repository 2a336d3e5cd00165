// Stand-in for android.os.Environment (Mono.Android's Android.OS.Environment): the phone's external
// storage, under the phone's storage (Stubs.Phone.DataDirectory).
using Stubs;

namespace Android.OS
{
    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(AndroidSystem.EnsureDirectory(AndroidSystem.ExternalStorageDirectory));
    }
}
