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

		private async void OnDeleteEpisode(DeleteEpisode obj)
		{
			feedDownloadQueue.Cancel(new[] { obj.Episode });

			var feed = obj.Episode.Feed;
			lock (feed.SyncRoot)
			{
				if (!feed.Episodes.Contains(obj.Episode))
				{
					return;
				}

				if (obj.Episode.DownloadReason == DownloadReason.OnDemand)
				{
					feed.Episodes.Remove(obj.Episode);
				}
				else
				{
					obj.Episode.DownloadStatus = DownloadStatus.Deleted;
				}
			}

			feedCache.DeleteEpisode(obj.Episode);
			await feedCache.UpdateFeedStatus(feed);
		}

		private async void OnCancelDownloads(CancelDownloads obj)
		{
			feedDownloadQueue.Cancel(obj.Episodes);

			foreach (var episode in obj.Episodes)
			{
				if (episode.DownloadReason == DownloadReason.OnDemand)
				{
					lock (episode.Feed.SyncRoot)
					{
						episode.Feed.Episodes.Remove(episode);
					}
				}
			}

			foreach (var feed in obj.Episodes.Select(e => e.Feed).Distinct())
			{
				await feedCache.UpdateFeedStatus(feed);
			}
		}

		private async void RefreshEpisodeData(ApplicationActivated obj)
		{
			await feedCache.ReloadFeeds();
		}

		private async void OnDownloadEpisode(DownloadEpisode obj)
		{
			obj.Episode.DownloadStatus = DownloadStatus.Queued;
			await feedCache.UpdateFeedStatus(obj.Episode.Feed);
			messenger.Post(new EnqueDownloads(new[] { obj.Episode }));
		}

		private async void EnqueuePendingDownloads(ApplicationStartup obj)
		{
			var subscriptions = await subscriptionService.GetSubscriptions();
			await feedCache.CleanupCache(subscriptions);
			var feedDownloadQueue = this.feedDownloadQueue;
			var episodesToDownload = await feedCache.GetPendingDownloads(subscriptions);
			await feedDownloadQueue.Enqueue(episodesToDownload);
		}

		private async void OnEnqueDownloads(EnqueDownloads obj)
		{
			await feedDownloadQueue.Enqueue(obj.Episodes);
		}

		private async void OnSubscriptionRemoved(SubscriptionRemoved obj)
		{
			var feed = await feedCache.GetFeedDetails(obj.SubscriptionId);
			if (feed != null)
			{
				feedDownloadQueue.Cancel(feed.Episodes.SafeClone());
				await feedCache.Remove(obj.SubscriptionId);
			}
		}
	}
}
