 /*
  * Declares shared contracts: a photo-browser interface, event delegates that each pair a sender
  * with their own args type, and enums for device, menu, colour and app states.
  */
 using Xamarin.Forms;

namespace RalsaVel
{
    public interface IPhotoBrowser
    {
        /// <summary>
        /// Takes the browser to display; Close takes nothing, so one browser is shown at a time
        /// through this interface.
        /// </summary>
        void Show(PhotoBrowser photoBrowser);
        void Close();
    }

    public delegate void FiltersSelectedEventHandler(object sender, FiltersSelectedEventArgs args);
    public delegate void ToolPickedEventHandler(object sender, ToolPickedEventArgs args);
    public delegate void ColorPickedEventHandler(object sender, ColorPickedEventArgs args);
    public delegate void SketchSavedEventHandler(object sender, SketchSavedEventArgs args);
    public delegate void AnswerUpdatedEventHandler(object sender, AnswerUpdatedEventArgs args);
    public delegate void PasswordRequestedEventHandler(object sender, PasswordRequestedEventArgs args);
    public delegate void MapPointMovedEventHandler(object sender, MapPointMovedEventArgs args);
    public delegate void NoteAcceptedEventHandler(object sender, NoteAcceptedEventArgs args);

    public enum UnauthorizedExceptionDirective
    {
        SHOW_ALERT,
        GOTO_LOGINPAGE
    }
    public enum BatteryStatus
    {
        Charging,
        Discharging,
        Full,
        NotCharging,
        Unknown
    }
    public enum PowerSource
    {
        Battery,
        Ac,
        Usb,
        Wireless,
        Other
    }
    public enum ColorPickerColors
    {
        /// <summary>
        /// Starting at 1 numbers the colours 1 to 10, so default(ColorPickerColors), which is 0,
        /// matches no colour.
        /// </summary>
        RED=1,
        ORANGE,
        YELLOW,
        GREEN,
        BLUE,
        INDIGO,
        PURPLE,
        BROWN,
        BLACK,
        WHITE
    }
    /// <summary>
    /// The survey flyout's icon lines, by their IconMenuItem.Type.
    /// </summary>
    public enum IconMenuItemType
    {
        Call,
        Email,
        Cancel
    }
    /// <summary>
    /// The app this build is; the asset app syncs the relationships with their location assets.
    /// </summary>
    public enum AppModeType
    {
        RalsaVel
    }
    public enum AppMode
    {
        /// <summary>
        /// Explicit values make Offline the default, which is 0.
        /// </summary>
        Offline = 0,
        Online = 1
    }
}
