using System;

namespace RalsaVel.Models
{
    /// <summary>
    /// Request body for moving only the recorded position of an earlier answer, leaving the answer
    /// untouched.
    /// </summary>
    public class AdjustCoordinatesParams
    {
        public Guid uuid { get; set; }
        public long adjustedOn { get; set; }        
        public decimal adjustedLat { get; set; }
        public decimal adjustedLon { get; set; }

        public AdjustCoordinatesParams()
        {

        }
    }// end of class AdjustCoordinatesParams
}// end of namespace RalsaVel.Models
