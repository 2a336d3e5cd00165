namespace RalsaVel
{
    /// <summary>
    /// A resized JPEG with its size in pixels.
    /// </summary>
    public class ResizeImageResult
    {
        public byte[] data { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
}
