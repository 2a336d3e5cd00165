// Stand-in for AndroidX's AppCompatActivity (AndroidX.AppCompat.App): an activity with the support
// library's theme; nothing more is used of it here.
namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
