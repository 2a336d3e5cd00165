/*
 * Has the same shape as AdjustAnswerAndCoordinatesParams without the two coordinates, so it
 * adjusts only an answer, its image, orientation and platform under a uuid.
 */
using System;

namespace RalsaVel.Models
{
    public class AdjustAnswerParams
    {
        public Guid uuid { get; set; }
        public long adjustedOn { get; set; }
        public string answerString { get; set; }
        public string base64Image { get; set; }
        public int? adjustedPhotoOrientation { get; set; }
        public string adjustedPlatform { get; set; }

        public AdjustAnswerParams() { }
      
    
    }// end of class AdjustAnswerParams
}// end of namespace RalsaVel.Models
