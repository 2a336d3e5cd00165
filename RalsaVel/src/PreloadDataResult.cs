namespace RalsaVel
{
    /// <summary>
    /// The outcome of a data load; Message says why it failed.
    /// </summary>
    public class PreloadDataResult
    {
        public bool Result { get; set; }
        public string Message { get; set; }
    }
}
