/*
 * Fetches podcast catalog data as Atom XML over HTTP and maps it into StoreFeed and StoreCategory
 * objects for the IStoreProvider interface. Each public call fills a URL format string with the
 * language and country fields, downloads and parses it through LoadXDocument, and maps the entries
 * with one of the Create methods. Paged results go through LoadAtomRemoteList, which pairs a
 * page's items with a function that loads the next page from the feed's "next" link. Hub lists are
 * filtered by an index value and are returned as a single page.
 */
using Microsoft.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Selrolia.WindowsPhone.Extensions;

namespace Selrolia.WindowsPhone.Model
{
    public class XboxMusicStoreProvider : IStoreProvider
    {
        public const string StoreName = "Xbox";

        /// <summary>
        /// XML namespaces that qualify element names through AtomElement, Zune07Element and
        /// Zune08Element; a lookup with the wrong namespace finds nothing.
        /// </summary>
        private const string AtomNamespace = "http://www.w3.org/2005/Atom";
        private const string Zune08Namespace = "http://schemas.zune.net/catalog/podcast/2008/3";
        private const string Zune07Namespace = "http://schemas.zune.net/catalog/music/2007/10";

        /// <summary>
        /// {0} is the language, as in most formats here; ids in the detail and image formats are
        /// passed through NormalizePodcastId first.
        /// </summary>
        private const string HubUrlFormat = "http://catalog.zune.net/v3.2/{0}/hubs/podcast/";
        /// <summary>
        /// This format has no placeholder, so the language argument passed by GetTop is ignored by
        /// string.Format and the chart is always requested for en-US.
        /// </summary>
        private const string PodcastChartUrlFormat = "http://catalog.zune.net/v3.2/en-US/podcastchart/zune/podcasts?chunksize=10";
        private const string PodcastDetailsUrlFormat = "http://catalog.zune.net/v3.2/{0}/podcast/{1}/";
        private const string CategoriesUrlFormat = "http://catalog.zune.net/v3.2/{0}/podcastCategories";
        /// <summary>
        /// {0} is the OS version, {1} the language (used twice), {2} the country and {3} the
        /// escaped prefix typed by the user.
        /// </summary>
        private const string SearchHintUrlFormat = "http://cdn.marketplaceedgeservice.windowsphone.com/v8/catalog/queries?os={0}&zLocale={1}&cc={2}&oc=&lang={1}&prefix={3}&chunksize=4&includeApplications=false&includeAlbums=false&includeArtists=false&includeTracks=false&includePodcasts=true";
        private const string SearchUrlFormat = "http://catalog.zune.net/v3.2/{0}/podcast?q={1}&orderby={2}";
        private const string ImageUrlFormat = "http://image.catalog.zune.net/v3.2/image/{0}?width={1}&height={2}&resize=true";
        private const string CategorySearchFormat = "http://catalog.zune.net/v3.2/{0}/podcastCategories/{1}/podcasts/?orderby={2}&type={3}";

        /// <summary>
        /// Compared as text against each hub entry's Zune07 "index" element to pick which hub
        /// section GetFeatured and GetNew return.
        /// </summary>
        private const int FeaturedListIndex = 2;
        private const int NewListIndex = 5;

        private readonly HttpClient httpClient;

        /// <summary>
        /// Nothing in this class reassigns these, so every request uses en-US and US.
        /// </summary>
        private string language = "en-US";
        private string country = "US";

        /// <summary>
        /// Initializes a new instance of the <see cref="XboxMusicStoreProvider"/> class.
        /// </summary>
        /// <param name="httpClient">The HTTP client.</param>
        public XboxMusicStoreProvider(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        #region Implementation of IStoreProvider

        public string Name
        {
            get { return StoreName; }
        }

        public string DisplayName
        {
            get { return "Xbox Music"; }
        }

        /// <summary>
        /// Returns the title of every entry in the hint feed; if the root is not an Atom feed, the
        /// result is an empty array, while an entry without a title throws NullReferenceException.
        /// </summary>
        public async Task<IList<string>> GetSearchHint(string input, CancellationToken cancellationToken)
        {
            var url = new Uri(string.Format(SearchHintUrlFormat,
                                            Environment.OSVersion.Version, language, country, Uri.EscapeDataString(input)));
            var document = await this.LoadXDocument(url, cancellationToken);

            var feed = document.Element(AtomElement("feed"));
            // The cast gives both branches of the conditional the same type, since an array and a
            // List are otherwise incompatible.
            return feed == null
                ? (IList<string>)new string[] { }
                : feed.Elements(AtomElement("entry")).Select(entry => entry.Element(AtomElement("title")).Value).ToList();
        }

        public bool SupportsSearchHints { get { return true; } }
        public bool SupportsNewList { get { return true; } }

        /// <summary>
        /// GetOrderParameter throws ArgumentException for an unsupported order before any request
        /// is sent.
        /// </summary>
        public Task<RemoteList<StoreFeed>> Search(string input, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor)
        {
            var uri = new Uri(string.Format(SearchUrlFormat,
                                            language, Uri.EscapeDataString(input), GetOrderParameter(order)));
            return this.GetAtomFeedList<StoreFeed>(uri, cancellationTokenAccessor);
        }

        public Task<RemoteList<StoreFeed>> Search(StoreCategory category, MediaType mediaType, StoreEpisodeOrder order, Func<CancellationToken> cancellationTokenAccessor)
        {
            // The category id is inserted without escaping, unlike the search text; the media type
            // becomes "audio" or "video".
            var uri = new Uri(string.Format(CategorySearchFormat,
                                            language, category.Id, GetOrderParameter(order), GetContentTypeParameter(mediaType)));
            return this.GetAtomFeedList<StoreFeed>(uri, cancellationTokenAccessor);
        }

        public Task<RemoteList<StoreCategory>> GetCategories(Func<CancellationToken> cancellationTokenAccessor)
        {
            var uri = new Uri(string.Format(CategoriesUrlFormat,
                                            language));
            return this.LoadAtomRemoteList(uri, CreateCategory, cancellationTokenAccessor);
        }

        public Task<RemoteList<StoreFeed>> GetFeatured(Func<CancellationToken> cancellationTokenAccessor)
        {
            return GetHubFeedList(FeaturedListIndex, cancellationTokenAccessor);
        }

        public Task<RemoteList<StoreFeed>> GetTop(Func<CancellationToken> cancellationTokenAccessor)
        {
            var uri = new Uri(string.Format(PodcastChartUrlFormat,
                                            language));
            return this.GetAtomFeedList<StoreFeed>(uri, cancellationTokenAccessor);
        }

        public Task<RemoteList<StoreFeed>> GetNew(Func<CancellationToken> cancellationTokenAccessor)
        {
            return this.GetHubFeedList(NewListIndex, cancellationTokenAccessor);
        }

        /// <summary>
        /// Downloads the whole hub once and keeps the entries whose index text equals the given
        /// number; for example, 5 matches "5". Their podcast children are flattened into
        /// StoreFeeds. An entry lacking an index element throws.
        /// </summary>
        private async Task<RemoteList<StoreFeed>> GetHubFeedList(int index, Func<CancellationToken> cancellationTokenAccessor)
        {
            var uri = new Uri(string.Format(HubUrlFormat,
                                            language));
            var document = await this.LoadXDocument(uri, cancellationTokenAccessor());

            var entries =
                document
                    .Element(AtomElement("feed"))
                    .Elements(AtomElement("entry"))
                    .Where(entry => entry.Element(Zune07Element("index")).Value == index.ToString())
                    .SelectMany(this.GetPodcasts)
                    .Select(CreateStoreFeedFromPodcastElement);

            // A null next-page function marks this as the only page.
            return new RemoteList<StoreFeed>(entries, null);
        }

        /// <summary>
        /// Delegates to LoadAtomRemoteList with CreateStoreFeed as the mapper for each entry.
        /// </summary>
        private Task<RemoteList<StoreFeed>> GetAtomFeedList<TItem>(Uri uri, Func<CancellationToken> cancellationTokenAccessor)
        {
            return this.LoadAtomRemoteList(uri, CreateStoreFeed, cancellationTokenAccessor);
        }

        private async Task<RemoteList<TItem>> LoadAtomRemoteList<TItem>(Uri uri, Func<XElement, TItem> mapper, Func<CancellationToken> cancellationTokenAccessor)
        {
            // The token accessor is called at each page load, so later pages use whatever token it
            // returns then.
            var document = await this.LoadXDocument(uri, cancellationTokenAccessor());

            var atomFeed = document.Element(AtomElement("feed"));
            // Relative hrefs are resolved against the current page's URI; absolute hrefs are used
            // as they are.
            var nextUri = GetNextUri(atomFeed, uri);

            // The closure recurses with the same mapper and accessor, and nothing is fetched until
            // it is invoked. The last page, with no next link, gets null.
            var nextListFunc = nextUri == null ? null : new Func<Task<RemoteList<TItem>>>(() => LoadAtomRemoteList(nextUri, mapper, cancellationTokenAccessor));
            var items = atomFeed.Elements(AtomElement("entry")).Select(mapper);

            return new RemoteList<TItem>(items, nextListFunc);
        }

        private Uri GetNextUri(XElement atomFeed, Uri documentUri)
        {
            // A link element without a rel attribute makes Attribute return null and throws here.
            var next = atomFeed.Elements(AtomElement("link")).Where(link => link.Attribute("rel").Value == "next").FirstOrDefault();
            return next != null ? new Uri(documentUri, next.Attribute("href").Value) : null;
        }

        private StoreCategory CreateCategory(System.Xml.Linq.XElement entry)
        {
            var id = entry.Element(AtomElement("id")).Value;
            var title = entry.Element(AtomElement("title")).Value;

            return new StoreCategory(id, title);
        }

        /// <summary>
        /// Maps the order enum to the catalog's orderby query value; any other enum value is
        /// rejected.
        /// </summary>
        private string GetOrderParameter(StoreEpisodeOrder order)
        {
            switch (order)
            {
                case StoreEpisodeOrder.DateAdded:
                    return "dateAdded";
                case StoreEpisodeOrder.SubscriptionRank:
                    return "subscriptionRank";
                default:
                    throw new ArgumentException();
            }
        }

        private string GetContentTypeParameter(MediaType mediaType)
        {
            // Every value other than Audio, including Video, maps to "video".
            if (mediaType != MediaType.Audio)
            {
                return "video";
            }

            return "audio";
        }

        /// <summary>
        /// Maps an Atom entry from search, chart or category results. Only id is required and
        /// throws when missing. Title, author name, description and content type go through
        /// ValueOrDefault, and a missing image element yields a null image URL.
        /// </summary>
        private StoreFeed CreateStoreFeed(XElement element)
        {
            var id = element.Element(AtomElement("id")).Value;
            var title = element.Element(AtomElement("title")).ValueOrDefault();
            var authorElement = element.Element(AtomElement("author"));
            var author = authorElement == null ? null : authorElement.Element(AtomElement("name")).ValueOrDefault();
            var description = element.Element(Zune08Element("shortText")).ValueOrDefault();
            var imageElement = element.Element(Zune08Element("image"));
            var imageId = imageElement == null ? null : imageElement.Element(Zune08Element("id")).Value;
            var imageUrl = imageId == null ? null : GetThumbnailImageUrl(imageId);

            var contentTypeString = element.Element(Zune08Element("contentType")).ValueOrDefault();
            // Anything other than the exact text "video", including a missing element, is treated
            // as audio.
            var contentType = contentTypeString == "video" ? MediaType.Video : MediaType.Audio;

            return new StoreFeed(id, title, author, description, null, null, imageUrl, contentType, this);
        }

        /// <summary>
        /// Maps a Zune07 podcast element from the hub. Unlike CreateStoreFeed, every field is
        /// required, so any missing child throws NullReferenceException.
        /// </summary>
        private StoreFeed CreateStoreFeedFromPodcastElement(XElement element)
        {
            var id = element.Element(Zune07Element("id")).Value;
            var title = element.Element(Zune07Element("title")).Value;
            var description = element.Element(Zune07Element("shortText")).Value;
            var author = element.Element(Zune07Element("author")).Value;
            var imageId = element.Element(Zune07Element("image")).Element(Zune07Element("id")).Value;
            var contentTypeString = element.Element(Zune07Element("contentType")).Value;
            var contentType = contentTypeString == "video" ? MediaType.Video : MediaType.Audio;

            return new StoreFeed(id, title, author, description, null, null, GetThumbnailImageUrl(imageId), contentType, this);
        }

        private Uri GetThumbnailImageUrl(string id)
        {
            return this.GetImageUrl(id, 320, 320);
        }

        private Uri GetImageUrl(string id, int width, int height)
        {
            return new Uri(string.Format(ImageUrlFormat, NormalizePodcastId(id), width, height));
        }

        private async Task<XDocument> LoadXDocument(Uri uri, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed into
            // the parser. The status code is not checked here, so whatever body arrives is parsed.
            using (var httpResponse = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            using (var stream = await httpResponse.Content.ReadAsStreamAsync())
            {
                // Parsing runs on a thread pool task via TaskEx.Run. Because it is awaited inside
                // both using blocks, the stream and response stay open until XDocument.Load
                // finishes.
                return await TaskEx.Run(() => XDocument.Load(stream));
            }
        }

        private XName AtomElement(string name)
        {
            return XName.Get(name, AtomNamespace);
        }

        private XName Zune07Element(string name)
        {
            return XName.Get(name, Zune07Namespace);
        }

        private XName Zune08Element(string name)
        {
            return XName.Get(name, Zune08Namespace);
        }

        #endregion

        /// <summary>
        /// The detail document's root must be an Atom entry with a Zune08 feedUrl child, or this
        /// throws. A relative feedUrl value makes the Uri constructor throw UriFormatException.
        /// </summary>
        public async Task<Uri> GetFeedUri(StoreFeed feed, CancellationToken cancellationToken)
        {
            var url = new Uri(string.Format(PodcastDetailsUrlFormat, language, NormalizePodcastId(feed.Id)));
            var document = await this.LoadXDocument(url, cancellationToken);
            var feedUrl = document
                .Element(AtomElement("entry"))
                .Element(Zune08Element("feedUrl")).Value;

            return new Uri(feedUrl);
        }

        private string NormalizePodcastId(string id)
        {
            // "urn:uuid:1234" becomes "1234"; ids without that prefix pass through unchanged.
            return id.StartsWith("urn:uuid:") ? id.Substring("urn:uuid:".Length) : id;
        }

        private IEnumerable<XElement> GetPodcasts(XElement entry)
        {
            // A hub entry without a podcasts element throws here, which stops the whole hub query
            // as it is enumerated.
            return entry.Element(Zune07Element("podcasts")).Elements(Zune07Element("podcast"));
        }
    }
}
