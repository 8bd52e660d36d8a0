/*
 * Carries a download's total and received byte counts, which FeedDownloadQueue copies onto the
 * episode on each progress report.
 */
namespace Selrolia.WindowsPhone.Model
{
    public struct DownloadProgress
    {
        public long TotalBytes;
        public long BytesDownloaded;

        public DownloadProgress(long totalBytes, long bytesDownloaded)
        {
            this.TotalBytes = totalBytes;
            this.BytesDownloaded = bytesDownloaded;
        }
    }
}
