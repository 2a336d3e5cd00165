using Xamarin.Forms;

namespace TouchTracking
{
    /// <summary>
    /// Reports every touch on the view it is attached to; the platform's effect calls
    /// OnTouchAction for each phase of each finger.
    /// </summary>
    public class TouchEffect : RoutingEffect
    {
        public event TouchActionEventHandler TouchAction;

        public TouchEffect() : base("TouchTracking.TouchEffect")
        {
        }

        public bool Capture { set; get; }

        public void OnTouchAction(Element element, TouchActionEventArgs args)
        {
            TouchAction?.Invoke(element, args);
        }
    }
}
