using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Funq;
using Newtonsoft.Json.Linq;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// Store provider backed by the iTunes search, lookup and chart services. Charts return only
    /// ids, which are resolved to feeds through lookup requests of PageSize ids each.
    /// </summary>
    public class ITunesStoreProvider : IStoreProvider
    {
        /// <summary>
        /// Number of chart ids per lookup request. For example, a 100-id chart is fetched as five
        /// pages of 20.
        /// </summary>
        private const int PageSize = 20;

        /// <summary>
        /// The stores display name
        /// </summary>
        public const string StoreName = "iTunes";

        private const string CategoriesUrlFormat = "http://itunes.apple.com/WebObjects/MZStoreServices.woa/ws/genres?id=26&cc={0}";
        private const string SearchHintUrlFormat = "https://itunes.apple.com/search?media=podcast&entity=podcast&country={0}&limit=5&term={1}";
        private const string SearchUrlFormat = "https://itunes.apple.com/search?media=podcast&entity=podcast&country={0}&limit=100&term={1}";
        private const string CategorySearchFormat = "https://itunes.apple.com/WebObjects/MZStoreServices.woa/ws/charts?cc={0}&g={1}&name={2}&limit=100";
        private const string LookupUrlFormat = "https://itunes.apple.com/lookup?id={0}";
        private const string PodcastChartUrlFormat = "https://itunes.apple.com/WebObjects/MZStoreServices.woa/ws/charts?cc={0}&g={1}&name=Podcasts&limit=100";

        private const string FeaturedId = "1306";
        private const string TopId = "26";

        private readonly HttpClient httpClient;

        public ITunesStoreProvider(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public string Name
        {
            get { return ITunesStoreProvider.StoreName; }
        }

        public string DisplayName
        {
            get { return ITunesStoreProvider.StoreName; }
        }

        /// <summary>
        /// A culture name with no region part makes the RegionInfo constructor throw.
        /// </summary>
        private string Country
        {
            get
            {
                // Get TwoLetterISORegionName,
                // see http://www.microsoft.com/resources/msdn/goglobal/default.mspx
                return new RegionInfo(CultureInfo.CurrentUICulture.Name).TwoLetterISORegionName;
            }
        }

        public async Task<IList<string>> GetSearchHint(string input, CancellationToken cancellationToken)
        {
            // The term is escaped so spaces or '&' in the input cannot break the query string. The
            // format's limit of 5 keeps the hint list short.
            var uri = new Uri(string.Format(ITunesStoreProvider.SearchHintUrlFormat, Country, Uri.EscapeDataString(input)));
            var response = await LoadLookupResults(uri, cancellationToken);
            return response.Select(f => f.Title).ToList();
        }

        public bool SupportsSearchHints
        {
            get { return true; }
        }

        public bool SupportsNewList
        {
            get { return false; }
        }

        public async Task<RemoteList<StoreFeed>> Search(string input, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor)
        {
            var uri = new Uri(string.Format(ITunesStoreProvider.SearchUrlFormat, Country, Uri.EscapeDataString(input)));
            // Search is one page of at most 100 results. A null accessor tells the RemoteList
            // there are no further pages.
            var feeds = await LoadLookupResults(uri, cancellationTokenAccessor());
            return new RemoteList<StoreFeed>(feeds, null);
        }

        public Task<RemoteList<StoreFeed>> Search(StoreCategory category, MediaType mediaType, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor)
        {
            // The chart is chosen by the category id plus the name of the audio or video chart.
            var uri = new Uri(string.Format(ITunesStoreProvider.CategorySearchFormat, Country, category.Id, GetContentTypeParameter(mediaType)));
            return GetChartFeed(uri, cancellationTokenAccessor);
        }

        private string GetContentTypeParameter(MediaType mediaType)
        {
            switch (mediaType)
            {
                case MediaType.AudioPodcast:
                    return "AudioPodcasts";
                // Every media type other than AudioPodcast selects the video chart.
                default:
                    return "VideoPodcasts";
            }
        }

        public async Task<RemoteList<StoreCategory>> GetCategories(Func<CancellationToken> cancellationTokenAccessor)
        {
            var uri = new Uri(string.Format(ITunesStoreProvider.CategoriesUrlFormat, Country));
            var resultObj = await LoadJObject(uri, cancellationTokenAccessor());
            // The genres response is keyed by genre id, so TopId must equal the id in
            // CategoriesUrlFormat. Otherwise topItem is null and the next line throws.
            var topItem = resultObj[TopId];
            var subGenreObj = (JObject)topItem["subgenres"];
            // Only the first level of subgenres becomes categories.
            var mainCategories = subGenreObj.Properties().Select(prop => this.CreateCategory((JObject)prop.Value));
            return new RemoteList<StoreCategory>(mainCategories, null);
        }

        public Task<RemoteList<StoreFeed>> GetFeatured(Func<CancellationToken> cancellationTokenAccessor)
        {
            return GetChartFeed(ITunesStoreProvider.FeaturedId, cancellationTokenAccessor);
        }

        public Task<RemoteList<StoreFeed>> GetTop(Func<CancellationToken> cancellationTokenAccessor)
        {
            return GetChartFeed(ITunesStoreProvider.TopId, cancellationTokenAccessor);
        }
        /// <summary>
        /// This store has no new list (SupportsNewList is false), so an empty, already completed
        /// list is returned.
        /// </summary>
        public Task<RemoteList<StoreFeed>> GetNew(Func<CancellationToken> cancellationTokenAccessor)
        {
            var tcs = new TaskCompletionSource<RemoteList<StoreFeed>>();
            tcs.TrySetResult(new RemoteList<StoreFeed>(new StoreFeed[] { }, null));
            return tcs.Task;
        }

        private StoreCategory CreateCategory(JObject obj)
        {
            var id = (string)obj["id"];
            var name = (string)obj["name"];
            return new StoreCategory(id, name);
        }

        private Task<RemoteList<StoreFeed>> GetChartFeed(string groupId, Func<CancellationToken> cancellationTokenAccessor)
        {
            var uri = new Uri(string.Format(ITunesStoreProvider.PodcastChartUrlFormat, Country, groupId));
            return GetChartFeed(uri, cancellationTokenAccessor);
        }

        private async Task<RemoteList<StoreFeed>> GetChartFeed(Uri uri, Func<CancellationToken> cancellationTokenAccessor)
        {
            var itemIds = await LoadResultIds(uri, cancellationTokenAccessor());
            return await GetChartFeed(itemIds, 0, cancellationTokenAccessor);
        }

        private async Task<RemoteList<StoreFeed>> GetChartFeed(string[] resultIds, int offset, Func<CancellationToken> cancellationTokenAccessor)
        {
            var joinedPage = string.Join(",", resultIds.Skip(offset).Take(ITunesStoreProvider.PageSize));
            // A null accessor marks the last page. For 45 ids, offsets 0 and 20 get an accessor,
            // while offset 40 does not, because 40 + 20 >= 45. Later pages reuse the same id array
            // and read a fresh token only when invoked.
            var nextPageAccessor = offset + ITunesStoreProvider.PageSize >= resultIds.Length ? null : new Func<Task<RemoteList<StoreFeed>>>(() => GetChartFeed(resultIds, offset + ITunesStoreProvider.PageSize, cancellationTokenAccessor));
            var lookupUri = new Uri(string.Format(ITunesStoreProvider.LookupUrlFormat, Uri.EscapeDataString(joinedPage)));
            var feeds = await LoadLookupResults(lookupUri, cancellationTokenAccessor());
            return new RemoteList<StoreFeed>(feeds, nextPageAccessor);
        }

        private async Task<string[]> LoadResultIds(Uri uri, CancellationToken cancellationToken)
        {
            var obj = await LoadJObject(uri, cancellationToken);
            // Chart ids are nested under results[0].results. An empty outer results array throws
            // here.
            var resultIds = (JArray)obj["results"][0]["results"];
            return resultIds.Select(jt => jt.ToString()).ToArray();
        }

        private async Task<ICollection<StoreFeed>> LoadLookupResults(Uri uri, CancellationToken cancellationToken)
        {
            var jObj = await LoadJObject(uri, cancellationToken);
            var results = (JArray)jObj["results"];
            // Entries without a feedUrl are dropped, so a page can hold fewer feeds than ids
            // requested.
            return results.Cast<JObject>().Where(obj => (string)obj["feedUrl"] != null).Select(this.CreateStoreFeedFromLookupResult).ToList();
        }

        private StoreFeed CreateStoreFeedFromLookupResult(JObject obj)
        {
            var id = (string)obj["collectionId"];
            var title = (string)obj["collectionName"];
            var artistName = (string)obj["artistName"];
            var feedUri = new Uri((string)obj["feedUrl"]);
            // A result without artworkUrl100 makes the Uri constructor throw, failing the whole
            // page.
            var artworkUri = new Uri((string)obj["artworkUrl100"]);

            return new StoreFeed(id, title, artistName, null, feedUri, null, artworkUri, null, this);
        }

        private async Task<JObject> LoadJObject(Uri uri, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead returns once the headers arrive, and the body is read from the
            // stream below. An error body goes to JObject.Parse like any other.
            using (var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (var reader = new StreamReader(stream))
            {
                // Reading and parsing run off the calling thread. The using blocks wait for this
                // await, so the reader is disposed only after parsing.
                return await TaskEx.Run(() =>
                {
                    var text = reader.ReadToEnd();
                    return JObject.Parse(text);
                });
            }
        }

        public Task<Uri> GetFeedUri(StoreFeed feed, CancellationToken cancellationToken)
        {
            // Lookup results already carry the feed URL, so no further request is needed.
            return TaskEx.FromResult(feed.FeedUri);
        }
    }
}
