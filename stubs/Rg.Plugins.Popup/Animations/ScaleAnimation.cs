// Stand-in for Rg.Plugins.Popup's ScaleAnimation: the popup grows in and shrinks out. The device
// shows the screen as text, so the popup simply appears and disappears.
namespace Rg.Plugins.Popup.Animations
{
    public class ScaleAnimation
    {
    }
}
