/*
 * Wraps a feed loader as a store provider that takes a feed address typed by the user. The
 * text-query Search loads that one feed and returns it as a single result whose Id is the feed's
 * source URI, which GetFeedUri later turns back into a Uri. Search hints return an empty list.
 * Category search and the featured, new, top and category lists throw NotSupportedException.
 */
namespace Selrolia.WindowsPhone.Model
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public class CustomStoreProvider : IStoreProvider
    {
        private readonly IFeedLoader feedLoader;

        public CustomStoreProvider(IFeedLoader feedLoader)
        {
            this.feedLoader = feedLoader;
        }

        /// <summary>
        /// Always completes at once with an empty list, matching SupportsSearchHints being false.
        /// </summary>
        public Task<IList<string>> GetSearchHint(string input, CancellationToken cancellationToken)
        {
            return TaskEx.FromResult<IList<string>>(new string[0]);
        }

        public async Task<RemoteList<StoreFeed>> Search(string query, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor)
        {
            // The query must be an absolute URI string; a relative or malformed one makes the Uri
            // constructor throw before any loading starts.
            Uri uri = new Uri(query);
            var feed = await this.feedLoader.LoadFeed(uri, null, 0);
            // Wraps the loaded feed as a one-item list with the media type fixed to audio, and
            // passes this provider so the feed can be resolved back through GetFeedUri.
            return new RemoteList<StoreFeed>(new[]
            {
                new StoreFeed(
                    feed.Source.AbsoluteUri,
                    feed.Title,
                    feed.Author,
                    feed.Description,
                    feed.Source,
                    feed.Credential,
                    feed.ImageUri,
                    MediaType.Audio,
                    this)
            }, null);
        }

        public Task<RemoteList<StoreFeed>> Search(StoreCategory category, MediaType mediaType, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor)
        {
            throw new NotSupportedException();
        }

        public Task<RemoteList<StoreFeed>> GetFeatured(Func<CancellationToken> cancellationTokenAccessor)
        {
            throw new NotSupportedException();
        }

        public Task<RemoteList<StoreFeed>> GetNew(Func<CancellationToken> cancellationTokenAccessor)
        {
            throw new NotSupportedException();
        }

        public Task<RemoteList<StoreFeed>> GetTop(Func<CancellationToken> cancellationTokenAccessor)
        {
            throw new NotSupportedException();
        }

        public Task<RemoteList<StoreCategory>> GetCategories(Func<CancellationToken> cancellationTokenAccessor)
        {
            throw new NotSupportedException();
        }

        public Task<Uri> GetFeedUri(StoreFeed feed, CancellationToken cancellationToken)
        {
            // Reverses Search: the Id was set from the feed's Source.AbsoluteUri, so parsing it
            // gives back the same source address.
            return TaskEx.FromResult(new Uri(feed.Id));
        }

        public bool SupportsSearchHints { get { return false; } }

        public bool SupportsNewList { get { return false; } }

        public string Name { get { return "Custom"; } }

        public string DisplayName { get { return "Custom"; } }
    }
}
