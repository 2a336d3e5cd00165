// Stand-in for Rg.Plugins.Popup's PopupNavigation. The app imports its namespace but shows no popup
// through it, so the class is empty.
namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
    }
}
