// Stand-in for the Plugin.Connectivity NuGet package (Xam.Plugin.Connectivity): CrossConnectivity.Current
// .IsConnected, which is the phone's network state (Stubs.Phone.Online, the device's `offline`/`online`).
using Stubs;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityImplementation
    {
        public bool IsConnected
        {
            get { return Phone.Online; }
        }
    }
}
