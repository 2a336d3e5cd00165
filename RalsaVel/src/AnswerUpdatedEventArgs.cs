/*
 * Event data that pairs an identifier with flags saying what changed, plus optional answer text,
 * an image string and nullable coordinates.
 */
using System;

namespace RalsaVel
{
    public class AnswerUpdatedEventArgs : EventArgs
    {
        public Guid Uuid { get; set; }
        public bool AnswerUpdated { get; set; }
        public bool LocationUpdated { get; set; }
        public string AnswerString { get; set; } = null;
        public string Base64Image { get; set; }
        public decimal? Lat { get; set; }
        public decimal? Lon { get; set; }

    }
}
