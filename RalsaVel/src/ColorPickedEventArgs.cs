/*
 * Carries the color chosen in a picker to event handlers.
 */
using System;

namespace RalsaVel
{
    public class ColorPickedEventArgs : EventArgs
    {
        public ColorPickerColors Color;
    }
}
