// Stand-in for ShortcutBadger (ME.Leolin.Shortcutbadger): the number on the launcher icon; the phone
// prints "[badge] N".
using Android.Content;
using Stubs;

namespace ME.Leolin.Shortcutbadger
{
    public static class ShortcutBadger
    {
        public static bool ApplyCount(Context context, int badgeCount)
        {
            Phone.Print("[badge] " + badgeCount);
            return true;
        }
    }
}
