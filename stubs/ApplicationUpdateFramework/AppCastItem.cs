// Stand-in for ApplicationUpdateFramework's AppCastItem (one update of the feed): the stand-in
// Updater never offers one, so these are never raised except as a failed download.
namespace ApplicationUpdateFramework
{
    public delegate void DownloadProgressEventHandler(AppCastItem sender, long bytesDownloaded, long contentLength);
    public delegate void DownloadCompletedEventHandler(AppCastItem sender, long contentLength);
    public delegate void DownloadFailedEventHandler(AppCastItem sender, Exception ex);

    public class AppCastItem
    {
        public string EnclosureVersion { get; set; }

        public Uri ReleaseNotesUrl { get; set; }

        public event DownloadProgressEventHandler DownloadProgressChanged;
        public event DownloadCompletedEventHandler DownloadCompleted;
        public event DownloadFailedEventHandler DownloadFailed;

        public void CancelDownload()
        {
        }

        internal void Fail(Exception ex)
        {
            DownloadFailed?.Invoke(this, ex);
        }
    }
}
