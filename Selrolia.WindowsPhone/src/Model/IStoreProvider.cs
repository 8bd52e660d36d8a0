/*
 * Declares a catalog source that can be queried for feeds: search by text or by category and media
 * type, featured, new and top lists, categories, search hints, and the URI for a chosen feed. List
 * results come back as RemoteList instances. The list calls take a function that returns a
 * CancellationToken, while the hint and feed-URI calls take a token directly.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public enum StoreEpisodeOrder
    {
        DateAdded = 0,
        SubscriptionRank = 1,
    }
    

    public interface IStoreProvider
    {
        string Name { get; }

        string DisplayName { get; }

        Task<IList<string>> GetSearchHint(string input, CancellationToken cancellationToken);

        Task<RemoteList<StoreFeed>> Search(string query, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor);

        Task<RemoteList<StoreFeed>> Search(StoreCategory category, MediaType mediaType, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor);

        Task<RemoteList<StoreFeed>> GetFeatured(Func<CancellationToken> cancellationTokenAccessor);

        Task<RemoteList<StoreFeed>> GetNew(Func<CancellationToken> cancellationTokenAccessor);

        Task<RemoteList<StoreFeed>> GetTop(Func<CancellationToken> cancellationTokenAccessor);

        Task<RemoteList<StoreCategory>> GetCategories(Func<CancellationToken> cancellationTokenAccessor);

        Task<Uri> GetFeedUri(StoreFeed feed, CancellationToken cancellationToken);

        bool SupportsSearchHints { get; }

        bool SupportsNewList { get; }
    }
}
