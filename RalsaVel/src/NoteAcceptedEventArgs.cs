using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
    /// <summary>
    /// Event data carrying the note text a surveyor accepted in the note pop-up.
    /// </summary>
    public class NoteAcceptedEventArgs : EventArgs {
        public string Note { get; set; }
    }
}
