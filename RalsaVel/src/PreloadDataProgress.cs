namespace RalsaVel
{
    /// <summary>
    /// A progress line of the data load, sent as "UploadProgress".
    /// </summary>
    public class PreloadDataProgress
    {
        public string Message { get; set; }

        public PreloadDataProgress(string message)
        {
            Message = message;
        }
    }
}
