/*
 * Turns a loaded Feed into a new Subscription keyed by the feed's source. It copies the feed's id,
 * title, author and image and sets the episode count the caller chooses.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Extensions
{
    public static class FeedExtensions
    {
        public static Subscription CreateSubscription(this Feed feed, short episodeDownloadCount)
        {
            // NewestFirst is always true here, whatever the feed holds.
            return new Subscription(feed.Source)
            {
                Guid = feed.SubscriptionId,
                SynchronizedEpisodeCount = episodeDownloadCount,
                Title = feed.Title,
                NewestFirst = true,
                Author = feed.Author,
                ImageUri = feed.ImageUri,
            };
        }
    }
}
