/*
 * Runs episode downloads from a FIFO queue, keeping as many transfers in flight as the downloader
 * allows. Enqueue marks episodes pending and starts ProcessQueue, which lets only one loop run at
 * a time. That loop first adopts transfers the downloader already has running, then starts queued
 * ones and waits for any to finish. Each transfer is followed by TrackDownload, which mirrors
 * progress onto the episode, requeues failures and updates the feed status. Cancel removes
 * episodes and raises EpisodeCancelling so a running transfer for the same episode Id stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Threading;
using Microsoft;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Diagnostics;

namespace Selrolia.WindowsPhone.Model
{
    public class FeedDownloadQueue : IFeedDownloadQueue
    {
        private readonly IFeedCache feedCache;

        private readonly IMessenger messenger;

        private readonly IDownloader downloader;

        private readonly ILog log;

        private readonly Func<ApplicationSettings> applicationSettingsFactory;

        /// <summary>
        /// Holds each pending or running episode once, while the internal queue may hold
        /// duplicates; entries leave on success or through Cancel.
        /// </summary>
        private readonly ObservableCollection<Episode> queuedEpisodes =
            new ObservableCollection<Episode>();

        private ListQueue<Episode> queue = new ListQueue<Episode>();

        private object lockObject = new object();

        /// <summary>
        /// Guards against two ProcessQueue loops; volatile lets the unlocked first check in
        /// TryStartProcessing see the reset made in the finally block.
        /// </summary>
        private volatile bool processing = false;

        // Set a maximum of 3 attempts to download an episode.
        private const int MaximumDownloadAttempts = 3;

        // Set a threshold of 100MB for when background transfers are allowed.
        private const long MaxBatteryConnectionSize = 104857600;

        public ObservableCollection<Episode> QueuedEpisodes
        {
            get
            {
                return this.queuedEpisodes;
            }
        }

        public FeedDownloadQueue(
            IFeedCache feedCache, 
            IMessenger messenger,
            IDownloader downloader,
            ILog log, 
            Func<ApplicationSettings> applicationSettingsFactory)
        {
            this.feedCache = feedCache;
            this.messenger = messenger;
            this.downloader = downloader;
            this.log = log;
            this.applicationSettingsFactory = applicationSettingsFactory;
        }

        public async Task Enqueue(IEnumerable<Episode> episodes, CancellationToken cancellationToken)
        {
            foreach (Episode episode in episodes)
            {
                // Every episode is reset to Pending and appended even if already queued, so the
                // queue can hold the same episode twice; only the observable list is kept unique.
                episode.DownloadStatus = DownloadStatus.Pending;
                this.queue.Enqueue(episode);

                if (!this.queuedEpisodes.Contains(episode))
                {
                    this.queuedEpisodes.Add(episode);
                }
            }

            // If a loop is already running this returns at once and that loop picks up the new
            // items; otherwise the task finishes only when the queue is empty and every transfer
            // has ended.
            await ProcessQueue(cancellationToken);
        }

        public void Cancel(IEnumerable<Episode> episodes)
        {
            // The handler list is read once, so handlers added during the loop are not raised for
            // these episodes.
            var cancelling = this.EpisodeCancelling;

            foreach (Episode episode in episodes)
            {
                // Removes only the first occurrence, so a duplicate entry can stay queued.
                this.queue.Remove(episode);

                if (cancelling != null)
                {
                    // Lets a running TrackDownload for this episode cancel its transfer.
                    cancelling(episode);
                }

                if (this.queuedEpisodes.Contains(episode))
                {
                    this.queuedEpisodes.Remove(episode);
                }

                episode.DownloadStatus = DownloadStatus.Deleted;
            }
        }

        public Task Enqueue(IEnumerable<Episode> episodes)
        {
            return Enqueue(episodes, CancellationToken.None);
        }

        public Task ProcessQueue()
        {
            return this.ProcessQueue(CancellationToken.None);
        }

        public async Task ProcessQueue(CancellationToken cancellationToken)
        {
            if (this.TryStartProcessing())
            {
                try
                {
                    // Transfers the downloader already has running are tracked first, so they use
                    // up its capacity before new ones start.
                    List<Task> activeTasks = await this.GetActiveDownloads(cancellationToken);

                    while (this.queue.Count > 0 || activeTasks.Count > 0)
                    {
                        // A null result means no valid episode was left or the transfer could not
                        // start, and ends filling for this round.
                        while (this.downloader.CanDownload())
                        {
                            Task download = await this.GetNextDownload(cancellationToken);

                            if (download == null)
                            {
                                break;
                            }

                            activeTasks.Add(download);
                        }

                        if (activeTasks.Count > 0)
                        {
                            // A failed transfer requeues itself before its task completes, so the
                            // outer condition sees the requeued episode.
                            Task finishedTask = await TaskEx.WhenAny(activeTasks);
                            activeTasks.Remove(finishedTask);
                        }
                    }

                    this.log.Write("Download queue depleted");
                }
                finally
                {
                    // Cleared even on exception so a later Enqueue can start a new loop.
                    this.processing = false;
                }
            }
        }

        private bool TryStartProcessing()
        {
            // The unlocked read skips the lock when a loop is clearly running; the locked read
            // stops two callers from both claiming it.
            if (!this.processing)
            {
                lock (lockObject)
                {
                    if (!this.processing)
                    {
                        this.processing = true;

                        return true;
                    }
                }
            }

            return false;
        }

        private async Task<Task> GetNextDownload(CancellationToken cancellationToken)
        {
            Episode episode = null;

            // Discards invalid episodes from the head; the loop can end on an invalid one when the
            // queue runs out, hence the second check below.
            while (this.queue.Count > 0 && (episode == null || !episode.IsValidForDownload))
            {
                episode = this.queue.Dequeue();
            }

            // Are there any valid items to download?
            if (episode != null && episode.IsValidForDownload)
            {
                EpisodeDownload download = null;

                try
                {
                    // Settings are read through the factory for each download.
                    TransferPreferences transferPreference = GetTransferPreference(
                        episode,
                        this.applicationSettingsFactory().TransferPreferences);

                    download = this.downloader.Download(episode.Feed.SubscriptionId, episode.Id, episode.Uri, feedCache.GetEpisodeDownloadPath(episode), transferPreference);
                }
                catch (Exception)
                {
                    // A failure to start is not retried here; retries only happen for failures
                    // inside TrackDownload.
                    episode.DownloadStatus = DownloadStatus.Failed;
                }

                // Also reached when Download returns null without throwing; either way the caller
                // stops filling for this round.
                if (download == null)
                {
                    await this.feedCache.UpdateFeedStatus(episode.Feed);
                }
                else
                {
                    return TrackDownload(download, episode, cancellationToken);
                }
            }

            return null;
        }

        private TransferPreferences GetTransferPreference(Episode episode, TransferPreferences preferred)
        {
            // A size of 0 keeps the preference; for example 157286400 bytes (150MB) exceeds the
            // threshold and gets None, while 52428800 bytes (50MB) keeps the preference.
            if (episode.SizeInBytes == 0)
            {
                // This doesn't tell us the size of the download.
                return preferred;
            }
            else if (episode.SizeInBytes > MaxBatteryConnectionSize)
            {
                // Above the battery threshold, so don't allow background transfers.
                return TransferPreferences.None;
            }
            else
            {
                return preferred;
            }
        }

        private async Task<List<Task>> GetActiveDownloads(CancellationToken cancellationToken)
        {
            IEnumerable<EpisodeDownload> downloads = this.downloader.GetActiveDownloads();
            List<Task> tasks = new List<Task>();

            foreach (EpisodeDownload download in downloads)
            {
                if (download == null)
                {
                    continue;
                }

                Episode episode = await this.feedCache.GetEpisode(download.FeedId, download.EpisodeId);

                // The episode is gone from the cache, so the transfer is awaited with an
                // already-cancelled token and any exception from it is ignored.
                if (episode == null)
                {
                    try
                    {
                        await download.AsTask(new CancellationToken(true), null);
                    }
                    catch (Exception) { }
                }
                else
                {
                    // Removed from the queue so the episode is not started a second time alongside
                    // its running transfer.
                    this.queue.Remove(episode);
                    tasks.Add(TrackDownload(download, episode, cancellationToken));
                }
            }

            return tasks;
        }

        private async Task TrackDownload(EpisodeDownload download, Episode episode, CancellationToken cancellationToken)
        {
            // Create a progress notification handler. 
            var progress = new Progress<DownloadProgress>((downloadProgress) =>
            {
                // Runs per progress report, on the context Progress<T> captured when it was
                // created here.
                episode.DownloadStatus = DownloadStatus.Started;
                episode.SizeInBytes = downloadProgress.TotalBytes;
                episode.DownloadedBytes = downloadProgress.BytesDownloaded;
            });

            bool downloadCancelled = false;

            try
            {
                // Chain the episode cancelling event to our inner cancellation token 
                // so we can distinguish between the parent being cancelled, and this pause
                // being triggered and set status accordingly.
                using (CancellationTokenSource innerCancellationTokenSource = new CancellationTokenSource())
                {
                    Action<Episode> episodeCancelling = null;

                    // Cancelling the caller's token also cancels the inner source; the
                    // registration is disposed before the inner source.
                    using (cancellationToken.Register(innerCancellationTokenSource.Cancel))
                    {
                        episodeCancelling = e =>
                        {
                            // Matches by Id, so an episode with this Id passed to Cancel stops
                            // this transfer even if it is a different instance.
                            if (e.Id == download.EpisodeId)
                            {
                                innerCancellationTokenSource.Cancel();
                            }
                        };

                        try
                        {
                            // Cancel the download if the user pauses or cancels.
                            this.EpisodeCancelling += episodeCancelling;

                            // Requires a CancellationToken and IProgress as input. 
                            await download.AsTask(innerCancellationTokenSource.Token, progress);

                            this.log.Write("Download finished");

                            episode.DownloadStatus = DownloadStatus.Downloaded;

                            this.queuedEpisodes.Remove(episode);

                            this.messenger.Post(new EpisodeDownloaded(episode));
                        }
                        finally
                        {
                            // Detach our event handler whether we ran to completion or aborted midway.
                            this.EpisodeCancelling -= episodeCancelling;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Any cancellation, from the caller or from Cancel, leaves without retry and
                // without the feed status update below.
                return;
            }
            catch (Exception ex)
            {
                if (downloadCancelled)
                {
                    // Download has been cancelled or paused.
                    episode.DownloadStatus = DownloadStatus.Deleted;
                }
                else
                {
                    this.log.Write("Download failed - " + ex);

                    episode.DownloadStatus = DownloadStatus.Failed;
                }
            }

            // If DownloadAttempts starts at 0, failures at counts 0, 1 and 2 each requeue and a
            // failure at count 3 stops, giving up to four tries.
            if (episode.DownloadStatus == DownloadStatus.Failed && episode.DownloadAttempts < MaximumDownloadAttempts)
            {
                episode.DownloadAttempts++;

                // This runs inside the active loop, so Enqueue's ProcessQueue returns at once and
                // the running loop takes the episode.
                await this.Enqueue(new[] { episode }, cancellationToken);
            }

            // Runs after both success and failure.
            await this.feedCache.UpdateFeedStatus(episode.Feed);
        }

        /// <summary>
        /// Raised by Cancel with each cancelled episode; TrackDownload attaches one handler per
        /// running transfer and removes it when that transfer ends.
        /// </summary>
        public event Action<Episode> EpisodeCancelling;
    }
}
