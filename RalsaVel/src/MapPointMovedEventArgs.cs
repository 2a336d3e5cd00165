/*
 * Event data for handlers, carrying one map Position as settable NewPosition.
 */
using System;
using Xamarin.Forms.Maps;

namespace RalsaVel
{
    public class MapPointMovedEventArgs : EventArgs
    {
        public Position NewPosition { get; set; }
    }
}
