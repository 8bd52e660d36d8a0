/*
 * Defines the local store of feeds, episodes and album art behind subscriptions. Synchronize
 * refreshes one subscription's cached feed under SynchronizeOptions, and the Get methods read the
 * cached feeds, episodes, images and download paths. Other members update playback position and
 * feed status, remove or clean up data per subscription, migrate older episode and tile-image
 * files, and cache feeds and episodes used for streaming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public interface IFeedCache
    {
        Task<Stream> GetFeedImage(Feed feed, AlbumImage albumImage);
        /// <summary>
        /// Options are flags, so AlbumArt | IgnoreCache (1 | 2 = 3) combines both.
        /// </summary>
        Task Synchronize(Subscription subscription, SynchronizeOptions options);
        Task<Feed> GetFeedDetails(Guid subscriptionId);
        Task<IEnumerable<Feed>> GetFeeds();
        Task<IEnumerable<Guid>> GetFeedIds();
        Task Remove(Guid subscriptionId);
        Task<ICollection<Episode>> GetPendingDownloads(IEnumerable<Subscription> subscriptions);
        /// <summary>
        /// The feed id is nullable, so an episode can be looked up by its own id alone.
        /// </summary>
        Task<Episode> GetEpisode(Guid? feedId, Guid episodeId);
        string GetEpisodeDownloadPath(Episode episode);
        Task UpdateFeedStatus(Feed feed);
        Task DeleteAllData();
        /// <summary>
        /// Duration is required while position is nullable, so a position can be left unset.
        /// </summary>
        Task UpdateEpisodePosition(Guid? feedId, Guid episodeId, TimeSpan duration, TimeSpan? position);
        Task MigrateExtensionlessEpisode(Episode episode);
        Task ReloadFeeds();
        /// <summary>
        /// The params overload reloads only the listed subscriptions, while the parameterless one
        /// takes no ids.
        /// </summary>
        Task ReloadFeeds(params Guid[] subscriptionIds);
        void DeleteEpisode(Episode episode);
        Task CleanupCache(IEnumerable<Subscription> subscriptions);
        Task MigrateTileImage(Guid subscriptionId);
        /// <summary>
        /// Both streaming methods return the cached object, which callers use in place of the one
        /// passed in.
        /// </summary>
        Task<Episode> CacheStreamingEpisode(Episode episode);
        Task<Feed> CacheStreamingFeed(Feed streamingFeed);
        Uri GetFeedImageUri(Guid subscriptionId, AlbumImage albumImage);
    }
}
