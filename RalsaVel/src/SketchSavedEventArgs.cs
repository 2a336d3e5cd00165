/*
 * Event arguments that carry one settable byte array, null until assigned.
 */
using SkiaSharp;
using System;

namespace RalsaVel
{
    public class SketchSavedEventArgs : EventArgs
    {
        public byte[] data { get; set; }
    }
}
