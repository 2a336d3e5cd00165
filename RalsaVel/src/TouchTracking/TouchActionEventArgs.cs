using System;
using Xamarin.Forms;

namespace TouchTracking
{
    /// <summary>
    /// One phase of one finger's touch, at a point in device-independent units.
    /// </summary>
    public class TouchActionEventArgs : EventArgs
    {
        public TouchActionEventArgs(long id, TouchActionType type, Point location)
        {
            Id = id;
            Type = type;
            Location = location;
        }

        public long Id { private set; get; }

        public TouchActionType Type { private set; get; }

        public Point Location { private set; get; }
    }
}
