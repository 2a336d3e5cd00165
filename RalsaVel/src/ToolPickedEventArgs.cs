/*
 * Event data naming the picked tool and its button text.
 */
using System;



namespace RalsaVel
{
    public class ToolPickedEventArgs : EventArgs
    {
        public SketchPage.Tools Tool;
        public string ToolButtonText;
    }
}
