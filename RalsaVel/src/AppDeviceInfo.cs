/*
 * Holds the device's battery, hardware, operating system and app build details plus an email as
 * settable properties, with no behavior of its own.
 */
namespace RalsaVel
{
    /// <summary>
    /// What the phone reports about itself in quick uploads and troubleshooting files.
    /// </summary>
    public class AppDeviceInfo
    {
        /// <summary>
        /// Nothing here fills or checks these values, so each string stays null and BatteryLevel
        /// stays 0 until a caller sets it.
        /// </summary>
        public string Email { get; set; }
        public int BatteryLevel { get; set; }
        public string BatteryState { get; set; }
        public string PowerSource { get; set; }
        public string Model { get; set; }
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string VersionNumber { get; set; }
        public string AppVersion { get; set; }
        public string AppBuild { get; set; }
        public string Platform { get; set; }
        public string Idiom { get; set; }
    }
}
