// Stand-in for android.widget.Toast (Mono.Android's Android.Widget.Toast): the phone prints
// "[toast] text" when it is shown.
using Android.Content;
using Stubs;

namespace Android.Widget
{
    public class Toast
    {
        readonly string text;

        Toast(string text)
        {
            this.text = text;
        }

        /// <summary>The phone prints a toast once, however long it would stay on the screen.</summary>
        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text);
        }

        public void Show()
        {
            Phone.Print("[toast] " + text);
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }
}
