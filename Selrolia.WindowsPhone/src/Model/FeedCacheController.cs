/*
 * Keeps the feed cache and the download queue in step with application messages. The constructor
 * subscribes one handler per message type, and every handler is async void, so whoever posts a
 * message cannot await it or catch its exceptions. Handlers that change a feed's episode list do
 * so under the feed's SyncRoot lock and then save the feed with UpdateFeedStatus. A
 * DownloadEpisode message marks the episode Queued, saves it, then posts EnqueDownloads, which
 * OnEnqueDownloads hands to the queue.
 */
using System;
using System.Linq;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Messages;

namespace Selrolia.WindowsPhone.Model
{
	public class FeedCacheController
	{
		private readonly IMessenger messenger;
		private readonly IFeedCache feedCache;
		private readonly FeedDownloadQueue feedDownloadQueue;
		private readonly ISubscriptionService subscriptionService;

		public FeedCacheController(
			IMessenger messenger, 
			IFeedCache feedCache,
			FeedDownloadQueue feedDownloadQueue, 
			ISubscriptionService subscriptionService
		)
		{
			this.messenger = messenger;
			this.feedCache = feedCache;
			this.feedDownloadQueue = feedDownloadQueue;
			this.subscriptionService = subscriptionService;
			
			messenger.Subscribe<ApplicationStartup>(EnqueuePendingDownloads);
			messenger.Subscribe<ApplicationActivated>(RefreshEpisodeData);
			messenger.Subscribe<CancelDownloads>(OnCancelDownloads);
			messenger.Subscribe<EnqueDownloads>(OnEnqueDownloads);
			messenger.Subscribe<SubscriptionRemoved>(OnSubscriptionRemoved);
			messenger.Subscribe<DownloadEpisode>(OnDownloadEpisode);
			messenger.Subscribe<DeleteEpisode>(OnDeleteEpisode);
			
			messenger.Subscribe<EpisodePlaying>(OnEpisodePlaying);
		}

		private async void OnEpisodePlaying(EpisodePlaying message)
		{
			var episode = message.Episode;
			var feed = episode.Feed;
			message.Episode.LastPlayed = DateTimeOffset.Now;
			await feedCache.UpdateFeedStatus(feed);
		}

		private async void OnDeleteEpisode(DeleteEpisode message)
		{
			// Cancelling first stops any running download before the episode is removed from its
			// feed or marked Deleted.
			feedDownloadQueue.Cancel(new[] { message.Episode });

			var feed = message.Episode.Feed;
			lock (feed.SyncRoot)
			{
				// If the episode is no longer in its feed, the handler returns before deleting it
				// from the cache or saving the feed.
				if (!feed.Episodes.Contains(message.Episode))
				{
					return;
				}

				// On-demand episodes are dropped from the feed, while other episodes stay listed
				// with a Deleted status.
				if (message.Episode.DownloadReason == DownloadReason.OnDemand)
				{
					feed.Episodes.Remove(message.Episode);
				}
				else
				{
					message.Episode.DownloadStatus = DownloadStatus.Deleted;
				}
			}

			feedCache.DeleteEpisode(message.Episode);
			await feedCache.UpdateFeedStatus(feed);
		}

		private async void OnCancelDownloads(CancelDownloads message)
		{
			feedDownloadQueue.Cancel(message.Episodes);

			foreach (var episode in message.Episodes)
			{
				if (episode.DownloadReason == DownloadReason.OnDemand)
				{
					lock (episode.Feed.SyncRoot)
					{
						episode.Feed.Episodes.Remove(episode);
					}
				}
			}

			// Distinct saves each feed once; for example, three cancelled episodes from two feeds
			// give two UpdateFeedStatus calls.
			foreach (var feed in message.Episodes.Select(e => e.Feed).Distinct())
			{
				await feedCache.UpdateFeedStatus(feed);
			}
		}

		private async void RefreshEpisodeData(ApplicationActivated message)
		{
			await feedCache.ReloadFeeds();
		}

		private async void OnDownloadEpisode(DownloadEpisode message)
		{
			message.Episode.DownloadStatus = DownloadStatus.Queued;
			await feedCache.UpdateFeedStatus(message.Episode.Feed);
			messenger.Post(new EnqueDownloads(new[] { message.Episode }));
		}

		private async void EnqueuePendingDownloads(ApplicationStartup message)
		{
			var subscriptions = await subscriptionService.GetSubscriptions();
			// The cache is cleaned against the current subscriptions before pending downloads are
			// read from it.
			await feedCache.CleanupCache(subscriptions);
			var episodesToDownload = await feedCache.GetPendingDownloads(subscriptions);
			await feedDownloadQueue.Enqueue(episodesToDownload);
		}

		private async void OnEnqueDownloads(EnqueDownloads message)
		{
			await feedDownloadQueue.Enqueue(message.Episodes);
		}

		private async void OnSubscriptionRemoved(SubscriptionRemoved message)
		{
			var feed = await feedCache.GetFeedDetails(message.SubscriptionId);
			// Only a feed found for the removed subscription has its episode downloads cancelled
			// and its cache entry removed.
			if (feed != null)
			{
				feedDownloadQueue.Cancel(feed.Episodes.SafeClone());
				await feedCache.Remove(message.SubscriptionId);
			}
		}
	}
}
