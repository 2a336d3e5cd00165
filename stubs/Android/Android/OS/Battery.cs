// Stand-in for android.os.BatteryManager's extras and the battery enums (Mono.Android's Android.OS):
// the names and values of the sticky ACTION_BATTERY_CHANGED intent, which Stubs.AndroidSystem fills from
// the phone (Stubs.Phone.BatteryLevel, Charging).
namespace Android.OS
{
    public static class BatteryManager
    {
        public const string ExtraLevel = "level";
        public const string ExtraScale = "scale";
        public const string ExtraStatus = "status";
        public const string ExtraPlugged = "plugged";
    }

    public enum BatteryStatus
    {
        Charging = 2,
        Discharging = 3,
        NotCharging = 4,
        Full = 5
    }

    public enum BatteryPlugged
    {
        Ac = 1,
        Usb = 2,
        Wireless = 4
    }
}
