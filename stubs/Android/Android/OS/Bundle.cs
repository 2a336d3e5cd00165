// Stand-in for android.os.Bundle and IBinder (Mono.Android's Android.OS): saved state, which a freshly
// started app never has, and a service's binding, which no service here hands out.
namespace Android.OS
{
    public class Bundle
    {
    }

    public interface IBinder
    {
    }
}
