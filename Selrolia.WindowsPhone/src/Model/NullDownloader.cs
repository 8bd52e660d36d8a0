/*
 * Implements IDownloader without downloading anything: no active downloads are reported,
 * CanDownload always returns true, and each Download call returns a placeholder download for the
 * given feed and episode ids.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;

namespace Selrolia.WindowsPhone.Model
{
    public class NullDownloader : IDownloader
    {
        public IEnumerable<EpisodeDownload> GetActiveDownloads()
        {
            return new EpisodeDownload[0];
        }

        public EpisodeDownload Download(Guid feedId, Guid episodeId, Uri remoteUri, string localPath, TransferPreferences transferPreferences)
        {
            return new NullEpisodeDownload(feedId, episodeId);
        }

        public bool CanDownload()
        {
            return true;
        }

        private class NullEpisodeDownload : EpisodeDownload
        {
            public NullEpisodeDownload(Guid? feedId, Guid episodeId)
                : base(feedId, episodeId)
            {
            }

            public override System.Threading.Tasks.Task AsTask(System.Threading.CancellationToken token, IProgress<DownloadProgress> progress)
            {
                // The completion source is never set, so the returned task never completes and no
                // progress is reported.
                return new System.Threading.Tasks.TaskCompletionSource<object>().Task;
            }
        }
    }
}
