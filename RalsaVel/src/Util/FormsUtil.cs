/*
 * Reports portrait when the page is narrower than it is tall; a square page counts as landscape.
 */
using System;
using Xamarin.Forms;

namespace RalsaVel.Util
{
    public static class FormsUtil
    {
        public static Boolean IsPortrait(Xamarin.Forms.Page p)
        {
            return p.Width < p.Height;
        }
            
            
    }
}
