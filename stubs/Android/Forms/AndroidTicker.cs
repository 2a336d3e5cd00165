// Stand-in for the Android animation ticker of Xamarin.Forms.Platform.Android: while Forms has an
// animation running, a frame signal about every 16 ms on the UI thread.
using System.Threading;
using Stubs;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal class AndroidTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer()
        {
            timer ??= new Timer(_ => UiThread.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
