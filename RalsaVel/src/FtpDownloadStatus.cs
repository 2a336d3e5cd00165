namespace RalsaVel
{
    /// <summary>
    /// Progress of an FTP download, sent as "FtpDownloadStatus" while the file comes in.
    /// </summary>
    public class FtpDownloadStatus
    {
        public string filename { get; set; }
        public long bytes_downloaded { get; set; }
    }
}
