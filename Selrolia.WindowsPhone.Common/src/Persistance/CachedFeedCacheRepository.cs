/*
 * Wraps another feed repository with an in-memory dictionary of feeds keyed by subscription id,
 * guarded by a single lock. Reads check the dictionary first and fall back to the inner
 * repository, keeping non-null results. Updates and deletes go to the inner repository first, then
 * adjust the dictionary. RefreshFeedState reloads feeds and copies played state onto episode
 * objects already held in memory, so existing Feed references see the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Persistance
{
    public class CachedFeedCacheRepository : IFeedCacheRepository
    {
        private readonly IFeedCacheRepository innerRepository;
        private readonly IDictionary<Guid, Feed> cache = new Dictionary<Guid, Feed>();
        private readonly Object cacheLock = new Object();

        public CachedFeedCacheRepository(IFeedCacheRepository innerRepository)
        {
            this.innerRepository = innerRepository;
        }

        public async Task<Feed> Get(Guid subscriptionGuid)
        {
            lock (cacheLock)
            {
                Feed feed;
                if (cache.TryGetValue(subscriptionGuid, out feed))
                    return feed;
            }

            // The lock is released across this await, so another call may cache the same id
            // meanwhile; the recheck returns that instance instead.
            var loadedFeed = await innerRepository.Get(subscriptionGuid);
            lock (cacheLock)
            {
                Feed feed;
                if (cache.TryGetValue(subscriptionGuid, out feed))
                    return feed;

                // Null results are not cached, so a missing feed is requested from the inner
                // repository again on every call.
                if (loadedFeed != null)
                    cache[subscriptionGuid] = loadedFeed;
                return loadedFeed;
            }
        }

        public async Task<Feed> Create(Feed feed)
        {
            await Update(feed);
            return feed;
        }

        public async Task Update(Feed feed)
        {
            // The inner store is written first; if it throws, the cache is left unchanged.
            await innerRepository.Update(feed);
            lock (cacheLock)
            {
                cache[feed.SubscriptionId] = feed;
            }
        }

        public async Task Delete(Feed feed)
        {
            await innerRepository.Delete(feed);
            lock (cacheLock)
            {
                cache.Remove(feed.SubscriptionId);
            }
        }

        public async Task<ICollection<Feed>> GetAll()
        {
            var subscriptionIds = await innerRepository.GetCachedSubscriptionIds();
            // Routing through Get reuses cached feeds and only loads the missing ones.
            var feedTasks = subscriptionIds.Select(Get).ToList();
            return await TaskEx.WhenAll(feedTasks);
        }

        public async Task RefreshFeedState(params Guid[] subscriptionIds)
        {
            var feeds = await TaskEx.WhenAll(subscriptionIds.Select(innerRepository.Get));
            foreach (var feed in feeds.Where(f => f != null))
            {
                Feed cachedFeed;
                lock(cacheLock)
                {
                    // Uncached feeds are skipped, since only instances already handed out need
                    // patching.
                    if (!cache.TryGetValue(feed.SubscriptionId, out cachedFeed))
                        continue;
                }
                // Episodes are matched by Id, and duplicate cached Ids make ToDictionary throw.
                // Unmatched refreshed episodes are ignored, so no episodes are added or removed.
                var cachedEpisodes = cachedFeed.Episodes.SafeClone().ToDictionary(e => e.Id);
                foreach(var refreshedEpisode in feed.Episodes.SafeClone())
                {
                    Episode cachedEpisode;
                    if (!cachedEpisodes.TryGetValue(refreshedEpisode.Id, out cachedEpisode))
                        continue;
                    cachedEpisode.Played = refreshedEpisode.Played;
                    cachedEpisode.PlaybackPosition = refreshedEpisode.PlaybackPosition;
                }
            }
        }

        public async Task RefreshFeedState()
        {
            Guid[] cachedSubscriptionIds = null;
            // The keys are copied under the lock, so the refresh works on a snapshot while the
            // dictionary may still change.
            await TaskEx.Run(() =>
            {
                lock (cacheLock)
                {
                    cachedSubscriptionIds = cache.Keys.ToArray();
                }
            });
            await RefreshFeedState(cachedSubscriptionIds);
        }

        public Task<ICollection<Guid>> GetCachedSubscriptionIds()
        {
            return innerRepository.GetCachedSubscriptionIds();
        }
    }
}
