/*
 * Extends the read-only background downloader so it can queue new downloads with the phone's
 * BackgroundTransferService and cap how many requests may exist at once.
 */
using Microsoft.Phone.BackgroundTransfer;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;

namespace Selrolia.WindowsPhone.Model
{
    public class ReadWriteBackgroundDownloader : ReadOnlyBackgroundDownloader
    {
        private const int MaxConcurrentDownloads = 5;

        public ReadWriteBackgroundDownloader()
        {
        }

        /// <summary>
        /// The request tag carries the feed and episode ids as text, and the target folder in
        /// isolated storage is created first, with any creation failure ignored, before the request
        /// is added to the service.
        /// </summary>
        public override EpisodeDownload Download(Guid feedId, Guid episodeId, Uri remoteUri, string localPath, TransferPreferences transferPreferences)
        {
            var downloadData = new BackgroundDownloadData(feedId, episodeId);

            var backgroundDownloadRequest = new BackgroundTransferRequest(remoteUri, new Uri(localPath, UriKind.RelativeOrAbsolute));
            backgroundDownloadRequest.Tag = downloadData.ToString();
            backgroundDownloadRequest.TransferPreferences = (Microsoft.Phone.BackgroundTransfer.TransferPreferences)transferPreferences;

            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var folder = Path.GetDirectoryName(localPath).Replace('\\', '/');
                if (!isoStore.DirectoryExists(folder))
                {
                    try
                    {
                        isoStore.CreateDirectory(folder);
                    }
                    catch
                    {
                    }
                }
            }

            BackgroundTransferService.Add(backgroundDownloadRequest);

            return new BackgroundEpisodeDownload(downloadData, backgroundDownloadRequest);
        }

        public override bool CanDownload()
        {
            // With four registered requests this returns true; with five or more it returns false.
            int activeDownloadCount = GetActiveDownloadCount();

            return (activeDownloadCount < MaxConcurrentDownloads);
        }

        private int GetActiveDownloadCount()
        {
            int count = 0;

            // Counts every request the service holds, whatever its state, and disposes each
            // enumerated request object after counting it.
            foreach (BackgroundTransferRequest request in BackgroundTransferService.Requests)
            {
                count++;

                request.Dispose();
            }

            return count;
        }
    }
}
