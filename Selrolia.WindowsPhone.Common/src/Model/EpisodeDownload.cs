/*
 * Base for one episode transfer: it carries the feed and episode identifiers and related state,
 * while subclasses put the actual transfer in AsTask, which takes cancellation and progress
 * reporting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public abstract class EpisodeDownload
    {
        public abstract Task AsTask(
            CancellationToken cancellationToken,
            IProgress<DownloadProgress> progress);

        public EpisodeDownload(Guid? feedId, Guid episodeId)
        {
            FeedId = feedId;
            EpisodeId = episodeId;
        }

        public Guid? FeedId { get; set; }
        public Guid EpisodeId { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public Episode Episode { get; set; }
    }
}
