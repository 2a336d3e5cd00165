// Stand-in for the Plugin.DeviceOrientation NuGet package: CrossDeviceOrientation.Current with
// CurrentOrientation, LockOrientation/UnlockOrientation and OrientationChanged. The screen shows the
// orientation the app locked it to, or else the one the phone is held in (upright: the device console has
// no command to turn the phone); OrientationChanged is raised whenever the screen turns.
using System;
using Plugin.DeviceOrientation.Abstractions;

namespace Plugin.DeviceOrientation
{
    public static class CrossDeviceOrientation
    {
        public static DeviceOrientationImplementation Current { get; } = new DeviceOrientationImplementation();
    }

    public class DeviceOrientationImplementation
    {
        readonly object gate = new object();
        DeviceOrientations? locked;

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        public DeviceOrientations CurrentOrientation
        {
            get
            {
                lock (gate)
                {
                    return Shown;
                }
            }
        }

        public void LockOrientation(DeviceOrientations orientation)
        {
            Turn(() => locked = orientation);
        }

        public void UnlockOrientation()
        {
            Turn(() => locked = null);
        }

        void Turn(Action change)
        {
            DeviceOrientations before, after;
            lock (gate)
            {
                before = Shown;
                change();
                after = Shown;
            }
            if (after != before)
            {
                OrientationChanged?.Invoke(this, new OrientationChangedEventArgs());
            }
        }

        /// <summary>The locked orientation, else the one the phone is held in: always upright.</summary>
        DeviceOrientations Shown => locked ?? DeviceOrientations.Portrait;
    }
}

namespace Plugin.DeviceOrientation.Abstractions
{
    public enum DeviceOrientations
    {
        Portrait,
        Landscape,
        PortraitFlipped
    }

    public class OrientationChangedEventArgs : EventArgs
    {
    }
}
