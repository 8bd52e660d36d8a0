/*
 * Records downloaded and playing episodes in the phone's media history by subscribing to
 * EpisodeDownloaded and EpisodePlaying messages. Each handler passes the episode's feed, a
 * deeplink action, an image kind and a media type to CreateMediaHistoryItem. That method fetches
 * the feed image from the feed cache and builds a MediaHistoryItem titled with the feed. It then
 * hands the item to a writer callback on a background task. Any exception thrown by the callback
 * is caught and dropped, so a failed write never reaches the message handler.
 */
using System;
using Funq;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.ViewModels;

namespace Selrolia.WindowsPhone.Model
{
    using System.Runtime.InteropServices;
	using System.Threading.Tasks;

	using Microsoft.Devices;

	public class MediaLibraryController
    {
        private const uint MediaHistoryUnavailableDueToComputerConnection = 0x803A008A;
		private readonly IFeedCache feedCache;

		public MediaLibraryController(IMessenger messenger, IFeedCache feedCache)
        {
			this.feedCache = feedCache;

			messenger.Subscribe<EpisodeDownloaded>(this.AddNewEntry);
            messenger.Subscribe<EpisodePlaying>(this.SetNowPlaying);
        }

        private async void AddNewEntry(EpisodeDownloaded message)
        {
            // A download gets the "new" deeplink and the thumbnail, and is written as an acquired
            // item.
            await this.CreateMediaHistoryItem(message.Episode.Feed, "new", MediaHistoryInfo.ThumbnailImage, message.Episode.MediaType, mhi => MediaHistory.Instance.WriteAcquiredItem(mhi));
        }

        private async void SetNowPlaying(EpisodePlaying message)
        {
            var episode = message.Episode;

            // The now-playing entry uses the type the episode is playing as, while the recent-play
            // entry below keeps the episode's own type. The second write starts only after this
            // one completes.
            await this.CreateMediaHistoryItem(episode.Feed, "nowplaying", MediaHistoryInfo.NowPlayingImage, message.PlayingAsMediaType, mhi => MediaHistory.Instance.NowPlaying = mhi);
            await this.CreateMediaHistoryItem(episode.Feed, "recent", MediaHistoryInfo.ThumbnailImage, message.Episode.MediaType, mhi => MediaHistory.Instance.WriteRecentPlay(mhi));
        }

		private async Task CreateMediaHistoryItem(Feed feed, string action, AlbumImage image, MediaType mediaType, Action<MediaHistoryItem> target)
        {
			// The task is awaited inside the using block, so the image stream stays open until the
			// callback has consumed the item.
			using (var stream = await this.feedCache.GetFeedImage(feed, image))
			{
				await TaskEx.Run(() =>
				{
					var mhi = new MediaHistoryItem()
							  {
								  Title = feed.Title,
								  ImageStream = stream,
								  Source = string.Empty,
							  };

					mhi.PlayerContext["deeplink"] = action;
					// The "N" format gives 32 hex digits with no hyphens.
					mhi.PlayerContext["subscriptionId"] = feed.SubscriptionId.ToString("N");
					mhi.PlayerContext["mediatype"] = mediaType.ToString().ToLowerInvariant();

					try
					{
						target(mhi);
					}
					catch (NullReferenceException)
					{
						//nop
					}
					catch (Exception)
					{
						//nop
					}
				});
			}
		}

		private bool IsPhoneConnectedToPC(COMException ex)
        {
            // The unchecked cast is needed because the constant is above int.MaxValue, while
            // ErrorCode is a signed HRESULT.
            return ex.ErrorCode == unchecked((int)MediaHistoryUnavailableDueToComputerConnection);
        }
    }
}
