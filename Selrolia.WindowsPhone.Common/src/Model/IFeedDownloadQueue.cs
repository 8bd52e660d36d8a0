/*
 * Defines a queue of episodes awaiting download, exposed as an observable collection, with
 * asynchronous enqueueing and processing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public interface IFeedDownloadQueue
    {
        /// <summary>
        /// ObservableCollection raises change notifications, so bound views follow additions and
        /// removals.
        /// </summary>
        ObservableCollection<Episode> QueuedEpisodes { get; }
        Task Enqueue(IEnumerable<Episode> episodes);
        /// <summary>
        /// Each cancellable overload pairs with one that takes no token, so callers that never
        /// cancel need not pass CancellationToken.None.
        /// </summary>
        Task Enqueue(IEnumerable<Episode> episodes, CancellationToken cancellationToken);
        Task ProcessQueue();
        Task ProcessQueue(CancellationToken cancellationToken);
    }
}
