/*
 * Presents transfers already queued with the phone's BackgroundTransferService as episode
 * downloads but cannot start new ones: Download throws and CanDownload returns false, both virtual
 * so a subclass can add downloading. Each transfer's Tag is read into feed and episode ids, and
 * awaiting a download forwards progress events and disposes the transfer afterwards.
 */
namespace Selrolia.WindowsPhone.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Selrolia.WindowsPhone.Extensions;
    using Microsoft.Phone.BackgroundTransfer;

    public class ReadOnlyBackgroundDownloader : IDownloader
    {
        public IEnumerable<EpisodeDownload> GetActiveDownloads()
        {
            IEnumerable<BackgroundTransferRequest> transfers = BackgroundTransferService.Requests;
            // Select is lazy, so the wrappers are built on enumeration and each pass over the
            // result creates new objects.
            return transfers.Select<BackgroundTransferRequest, EpisodeDownload>(req => new BackgroundEpisodeDownload(new BackgroundDownloadData(req.Tag), req));
        }

        public virtual EpisodeDownload Download(Guid feedId, Guid episodeId, Uri remoteUri, string localPath, TransferPreferences transferPreferences)
        {
            throw new NotSupportedException();
        }

        public virtual bool CanDownload()
        {
            return false;
        }

        protected class BackgroundEpisodeDownload : EpisodeDownload
        {
            private BackgroundTransferRequest transfer;

            public BackgroundEpisodeDownload(BackgroundDownloadData data, BackgroundTransferRequest transfer)
                : base(data.FeedId, data.EpisodeId)
            {
                this.transfer = transfer;
            }

            public override async Task AsTask(CancellationToken cancellationToken, IProgress<DownloadProgress> progress)
            {
                // Built whether or not progress is given but attached only when it is; removing an
                // unattached handler in the finally block has no effect.
                EventHandler<BackgroundTransferEventArgs> handler = (s, e) => progress.Report(new DownloadProgress(e.Request.TotalBytesToReceive, e.Request.BytesReceived));
                if (progress != null)
                {
                    this.transfer.TransferProgressChanged += handler;
                }
                try
                {
                    await this.transfer.AsTask(cancellationToken);
                }
                finally
                {
                    // Runs on completion, failure and cancellation alike, so the event
                    // subscription never outlives the await.
                    this.transfer.TransferProgressChanged -= handler;
                    try
                    {
                        // Exceptions from Dispose are swallowed so they cannot replace the
                        // transfer's own outcome.
                        this.transfer.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
