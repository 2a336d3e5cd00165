/*
 * Event data that hands handlers one settable, possibly null, note string.
 */
using System;

namespace RalsaVel
{
    public class NoteAcceptedEventArgs : EventArgs {
        public string Note { get; set; }
    }
}
