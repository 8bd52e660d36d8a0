/*
 * Abstracts the transfer service that fetches episode media to local storage and reports the
 * transfers in progress.
 */
using System;
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Model
{
    public interface IDownloader
    {
        IEnumerable<EpisodeDownload> GetActiveDownloads();
        /// <summary>
        /// Ties a transfer of remoteUri into localPath to its feed and episode ids, returning the
        /// EpisodeDownload that represents it.
        /// </summary>
        EpisodeDownload Download(
            Guid feedId, 
            Guid episodeId, 
            Uri remoteUri, 
            string localPath, 
            TransferPreferences transferPreferences);
        /// <summary>
        /// Lets callers ask whether a new download may be started before calling Download.
        /// </summary>
        bool CanDownload();
    }
}
