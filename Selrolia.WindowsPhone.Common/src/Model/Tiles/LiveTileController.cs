/*
 * Keeps the phone's Start-screen live tiles in step with the user's subscriptions by reacting to
 * messenger messages. Feed-state, sync and download messages reload all subscriptions and rebuild
 * the data of every active tile. Pin requests create a tile, subscription removal deletes one, and
 * a query reports whether a tile is pinned. Each tile is identified only by the navigation URI
 * from GetNavigationUri, so pinning, querying, deleting and updating must all build that URI the
 * same way. On startup, a one-time migration of tile images runs, and the updated settings are
 * then posted back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Resources;
using Selrolia.WindowsPhone.Messages;
using Microsoft.Phone.Shell;

namespace Selrolia.WindowsPhone.Model.Tiles
{
    public class LiveTileController
    {
        private readonly ISubscriptionService subscriptionService;
        private readonly IFeedCache feedCache;
        private readonly IMessenger messenger;

        public LiveTileController(IMessenger messenger, ISubscriptionService subscriptionService, IFeedCache feedCache)
        {
            this.subscriptionService = subscriptionService;
            this.feedCache = feedCache;
            this.messenger = messenger;
            // Three different change messages lead to the same full refresh, which reloads every
            // subscription rather than only the one that changed.
            this.messenger.Subscribe<SubscriptionRemoved>(message => this.OnSubscriptionRemoved(message.SubscriptionId));
            this.messenger.Subscribe<ApplicationStartup>(this.OnApplicationStartup);
            this.messenger.Subscribe<FeedStateChanged>(_ => this.OnUpdateLiveTiles());
            this.messenger.Subscribe<FeedSynchronized>(_ => this.OnUpdateLiveTiles());
            this.messenger.Subscribe<EpisodeDownloaded>(_ => this.OnUpdateLiveTiles());
            this.messenger.Subscribe<PinToStart>(message => this.OnPinToStart(message.SubscriptionId));
            this.messenger.Subscribe<QueryLiveTile>(this.OnQueryLiveTile);
        }

        /// <summary>
        /// Finds the tile by exact URI equality on a background task, so a subscription that was
        /// never pinned simply finds nothing to delete.
        /// </summary>
        private async void OnSubscriptionRemoved(Guid subscriptionId)
        {
            await TaskEx.Run(() =>
            {
                var navigateUri = this.GetNavigationUri(subscriptionId);
                var tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri == navigateUri);
                if (tile != null)
                {
                    tile.Delete();
                }
            });
        }

        /// <summary>
        /// A null id pins the subscription-list tile instead of a feed-details tile; in both cases
        /// the tile data is built from every subscription that has a cache summary, and
        /// FeedTileBase.Create picks the tile kind from the URI.
        /// </summary>
        private async void OnPinToStart(Guid? subscriptionId)
        {
            await TaskEx.Run(async () =>
                {
                    var subscriptions = await this.subscriptionService.GetSubscriptions();
                    var updates = subscriptions.Where(f => f.CacheSummary != null).Select(this.CreateSubscriptionUpdateSummary).ToList();
                    var navigateUri = this.GetNavigationUri(subscriptionId);
                    var data = FeedTileBase.Create(navigateUri).CreateTileData(updates);
                    // Create is found by reflection as the first public static overload named
                    // Create that takes three parameters, and is then invoked with the URI, the
                    // tile data and false.
                    var createMethod = typeof(ShellTile).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                        .FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 3);
                    createMethod.Invoke(null, new object[] { navigateUri, data, false });
                });
        }

        /// <summary>
        /// Answers by setting IsPinned on the message object itself rather than by returning a
        /// value.
        /// </summary>
        private void OnQueryLiveTile(QueryLiveTile message)
        {
            var tileUri = this.GetNavigationUri(message.SubscriptionId);
            message.IsPinned = ShellTile.ActiveTiles.Any(t => t.NavigationUri == tileUri);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so a feed tile URI is
        /// "/Views/FeedDetails.xaml?subscriptionId=" followed by those 32 digits.
        /// </summary>
        private Uri GetNavigationUri(Guid? subscriptionId)
        {
            if (subscriptionId != null)
            {
                return new Uri("/Views/FeedDetails.xaml?subscriptionId=" + subscriptionId.Value.ToString("N"), UriKind.Relative);
            }
            else
            {
                return new Uri("/Views/SubscriptionList.xaml?cycle=1", UriKind.Relative);
            }

        }

        private async void OnUpdateLiveTiles()
        {
            var feeds = await this.subscriptionService.GetSubscriptions();
            this.UpdateLiveTiles(feeds);
        }

        /// <summary>
        /// Subscriptions without a CacheSummary are dropped because CreateSubscriptionUpdateSummary
        /// reads its fields; each active tile still gets fresh data built for its own URI.
        /// </summary>
        public void UpdateLiveTiles(IEnumerable<Subscription> feeds)
        {
            var updates = feeds.Where(f => f.CacheSummary != null).Select(this.CreateSubscriptionUpdateSummary).ToList();
            var tileType = Type.GetType("Microsoft.Phone.Shell.ShellTile, Microsoft.Phone");
            foreach (var tile in ShellTile.ActiveTiles)
            {
                var kind = FeedTileBase.Create(tile.NavigationUri);
                var data = kind.CreateTileData(updates);
                // Update is also called through reflection, on the ShellTile type resolved by its
                // assembly-qualified name.
                tileType.GetMethod("Update").Invoke(tile, new object[] { data });
            }
        }

        /// <summary>
        /// Requires a non-null CacheSummary, so both callers filter on it first.
        /// </summary>
        private FeedUpdateSummary CreateSubscriptionUpdateSummary(Subscription subscription)
        {
            return new FeedUpdateSummary
            {
                Id = subscription.Guid,
                LastUpdated = subscription.CacheSummary.LastModified,
                UnplayedCount = subscription.CacheSummary.UnplayedEpisodeCount,
                Title = subscription.Title,
                FirstEpisodeTitle = subscription.CacheSummary.LatestEpisodeTitle,
                FirstEpisodeDate = subscription.CacheSummary.LatestEpisodeDate,
                ImageUri = this.feedCache.GetFeedImageUri(subscription.Guid, MediaHistoryInfo.TileImage)
            };
        }

        /// <summary>
        /// Migrates the tile image of every cached feed concurrently and waits for all of them. It
        /// then posts a cloned settings object with the flag set, leaving the message's settings
        /// unchanged. If any migration throws, WhenAll faults before the flag is posted, so the
        /// migration runs again on the next startup.
        /// </summary>
        private async void OnApplicationStartup(ApplicationStartup message)
        {
            if (!message.ApplicationSettings.HasMigrationFlag(MigrationFlag.TileImages))
            {
                var ids = await this.feedCache.GetFeedIds();
                var migrations = ids.Select(this.feedCache.MigrateTileImage);
                await TaskEx.WhenAll(migrations);
                var newSettings = message.ApplicationSettings.Clone();
                newSettings.SetMigrationFlag(MigrationFlag.TileImages);
                this.messenger.Post(new ApplicationSettingsUpdated(newSettings));
            }
        }
    }
}
