/*
 * Wraps a subscription repository with one shared, lazily started load of all subscriptions, and
 * keeps each subscription's cache summary in step with feed messages. GetSubscriptions starts a
 * load that fills in missing titles and summaries from the feed cache, writes those back, and then
 * hands the same task to every later caller. Create, update and unsubscribe go to the repository
 * first and post a message afterwards. The feed handlers rebuild summaries and persist them, while
 * the activation handler only copies stored summaries onto the already loaded objects.
 */
using Funq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Persistance;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// Service Layer area for subscription* services.
    /// </summary>
    public class SubscriptionService : ISubscriptionService
    {
        private readonly IFeedLoader feedLoader;
        private readonly ISubscriptionRepository subscriptionRepository;
        private readonly IFeedCache feedCache;
        private IMessenger messenger;

        /// <summary>
        /// Shared load task: null until the first GetSubscriptions call, replaced on a later call
        /// if it faulted, and its objects are changed in place by OnApplicationActivated.
        /// </summary>
        private Task<IEnumerable<Subscription>> allSubscriptionsCache;
        private readonly object lockObject = new Object();

        public SubscriptionService(IFeedLoader feedLoader, ISubscriptionRepository subscriptionRepository,
            IFeedCache feedCache, IMessenger messenger)
        {
            this.feedLoader = feedLoader;
            this.subscriptionRepository = subscriptionRepository;
            this.feedCache = feedCache;
            this.messenger = messenger;

            // Subscribed once here, so the handlers below run for every matching message posted
            // after construction.
            messenger.Subscribe<FeedSynchronized>(OnFeedSynchronized);
            messenger.Subscribe<FeedStateChanged>(OnFeedStateChanged);
            messenger.Subscribe<ApplicationActivated>(OnApplicationActivated);
        }

        /// <summary>
        /// Copies stored summaries onto the cached subscription objects, matched by Guid, so
        /// holders of the cached list see them; returns at once if no load has started.
        /// </summary>
        async void OnApplicationActivated(ApplicationActivated message)
        {
            lock (lockObject)
            {
                if (allSubscriptionsCache == null)
                {
                    return;
                }
            }

            var subscriptions = await allSubscriptionsCache;
            // ToDictionary throws if two loaded subscriptions share a Guid.
            var subscriptionGuidLookup = subscriptions.ToDictionary(x => x.Guid);
            var databaseSubscriptions = await subscriptionRepository.GetAll();
            foreach (Subscription databaseSubscription in databaseSubscriptions)
            {
                Subscription subscription;
                // Stored subscriptions that are not in the cached list are skipped.
                if (subscriptionGuidLookup.TryGetValue(databaseSubscription.Guid, out subscription))
                {
                    subscription.CacheSummary = databaseSubscription.CacheSummary;
                }
            }
        }

        public async Task<Subscription> GetSubscription(Guid subscriptionGuid)
        {
            return await subscriptionRepository.Get(subscriptionGuid);
        }

        public async Task<Subscription> CreateSubscription(Subscription subscription)
        {
            subscription = await subscriptionRepository.Create(subscription);

            messenger.Post(new SubscriptionCreated(subscription));

            return subscription;
        }

        public async Task UpdateSubscription(Subscription subscription)
        {
            await subscriptionRepository.Update(subscription);

            messenger.Post(new SubscriptionChanged(subscription));
        }

        /// <summary>
        /// Get all subscriptions
        /// </summary>
        /// <returns></returns>
        public Task<IEnumerable<Subscription>> GetSubscriptions()
        {
            // Fast path without the lock; a faulted task is not reused, so a failed load is
            // retried on the next call.
            if (allSubscriptionsCache != null && !allSubscriptionsCache.IsFaulted)
            {
                return allSubscriptionsCache;
            }

            lock (lockObject)
            {
                // Checked again under the lock so two racing callers do not both start a load.
                if (allSubscriptionsCache == null || allSubscriptionsCache.IsFaulted)
                {
                    allSubscriptionsCache = GetSubscriptionsInternal();
                }
            }

            return allSubscriptionsCache;
        }

        async Task<IEnumerable<Subscription>> GetSubscriptionsInternal()
        {
            var subscriptions = await subscriptionRepository.GetAll();

            // ToList fixes the set once, so the same objects are migrated and then written back.
            var itemsToMigrate = subscriptions.Where(RequiresMigration).ToList();
            if (itemsToMigrate.Count > 0)
            {
                // Every migration starts at once; WhenAll waits for all of them before the single
                // UpdateAll.
                var migrationTasks = itemsToMigrate.Select(MigrateSubscription);
                await TaskEx.WhenAll(migrationTasks);
                await subscriptionRepository.UpdateAll(itemsToMigrate);
            }

            // Migrated items were changed in place, so the returned list already holds their new
            // values.
            return subscriptions;
        }
        bool RequiresMigration(Subscription subscription)
        {
            return subscription.Title == null || subscription.CacheSummary == null;
        }

        async Task MigrateSubscription(Subscription subscription)
        {
            // With no cached feed the subscription stays unchanged, and RequiresMigration selects
            // it again on the next load.
            var feed = await feedCache.GetFeedDetails(subscription.Guid);
            if (feed != null)
            {
                if (subscription.Title == null)
                {
                    subscription.Title = feed.Title;
                    subscription.ImageUri = feed.ImageUri;
                    subscription.Author = feed.Author;
                    subscription.MediaType = feed.MediaType;
                }

                if (subscription.CacheSummary == null)
                {
                    UpdateCacheSummary(subscription, feed);
                }
            }
        }

        /// <summary>
        /// Rebuilds the summary from the message's local feed and saves the subscription, even when
        /// a null feed left the summary unchanged.
        /// </summary>
        async void OnFeedSynchronized(FeedSynchronized message)
        {
            UpdateCacheSummary(message.Subscription, message.LocalFeed);
            await subscriptionRepository.Update(message.Subscription);
        }
        async void OnFeedStateChanged(FeedStateChanged message)
        {
            // Loads a fresh copy from the repository by the feed's SubscriptionId; an unknown id
            // is ignored.
            var subscription = await subscriptionRepository.Get(message.Feed.SubscriptionId);
            if (subscription != null)
            {
                UpdateCacheSummary(subscription, message.Feed);
                await subscriptionRepository.Update(subscription);
            }
        }

        /// <summary>
        /// Example: 5 downloaded episodes, 2 of them unplayed, gives EpisodeCount 5,
        /// UnplayedEpisodeCount 2, latest fields from the first unplayed one, and LastModified.
        /// With 0 downloaded, a summary holding only the count is stored. A null feed leaves the
        /// old summary in place.
        /// </summary>
        void UpdateCacheSummary(Subscription subscription, Feed feed)
        {
            var summary = new SubscriptionCacheSummary();
            if (feed == null)
            {
                return;
            }

            var downloadedEpisodes = 
                feed.Episodes.SafeClone().Where(x => x.DownloadStatus == DownloadStatus.Downloaded).ToList();
            summary.EpisodeCount = downloadedEpisodes.Count;
            if (summary.EpisodeCount == 0)
            {
                subscription.CacheSummary = summary;
                return;
            }

            var unplayedEpisodes = downloadedEpisodes.Where(x => !x.Played).ToList();
            summary.UnplayedEpisodeCount = downloadedEpisodes.Count(x => !x.Played);
            if (summary.UnplayedEpisodeCount > 0)
            {
                // "Latest" is just the first unplayed episode in the feed's order; nothing is
                // sorted here.
                var latestEpisode = unplayedEpisodes.First();
                summary.LatestEpisodeTitle = latestEpisode.Title;
                summary.LatestEpisodeDate = latestEpisode.Date;
            }

            summary.LastModified = feed.LastModified;

            subscription.CacheSummary = summary;
        }

        /// <summary>
        /// Unsubscribe from feed, post mechanism of such.
        /// </summary>
        /// <param name="subscriptionId"></param>
        /// <returns></returns>
        public async Task Unsubscribe(Guid subscriptionId)
        {
            // A missing subscription skips the delete but not the message below.
            var subscription = await subscriptionRepository.Get(subscriptionId);
            if (subscription != null)
            {
                await subscriptionRepository.Delete(subscription);
            }

            // even if above is null, still fire the correct message.
            messenger.Post(new SubscriptionRemoved(subscriptionId));
        }
    }
}
