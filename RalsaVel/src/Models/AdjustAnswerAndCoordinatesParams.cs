/*
 * Carries one answer's adjusted values under its uuid and an adjustedOn number: answer text,
 * image, photo orientation and coordinates. It holds data only and does no checking.
 */
using System;

namespace RalsaVel.Models
{
    public class AdjustAnswerAndCoordinatesParams
    {
        public Guid uuid { get; set; }
        public long adjustedOn { get; set; }
        public string answerString { get; set; }
        public string base64Image { get; set; }
        public decimal adjustedLat { get; set; }
        public decimal adjustedLon { get; set; }
        /// <summary>
        /// Nullable, so an adjustment may leave the orientation out, while the two coordinates
        /// above are plain decimals that default to 0 when unset.
        /// </summary>
        public int? adjustedPhotoOrientation { get; set; }
        public string adjustedPlatform { get; set; }

        public AdjustAnswerAndCoordinatesParams() { }
    }// end of class AdjustAnswerAndCoordinatesParams
}// end of namespace RalsaVel.Models
