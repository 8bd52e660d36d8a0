/*
 * Fetches a feed over HTTP, sending conditional headers taken from a cached Feed, then picks a
 * text encoding from the response and parses the body with the injected parser on a worker task.
 * Caching data from the response headers (Last-Modified, Expires, ETag) is copied onto the parsed
 * feed for the next request. A 304 answer returns the cached feed object itself. Transport,
 * status, encoding and parse failures are reported as FeedLoadException with a reason.
 */
namespace Selrolia.WindowsPhone.Model
{
    using System;
    using System.Linq;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Selrolia.WindowsPhone.Model.Encodings;
    using Ionic.Zlib;

    public class FeedLoader : IFeedLoader
    {
        private readonly HttpClient httpClient;
        private readonly IFeedParser feedParser;
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Used as CacheExpires when the response has no Expires header; a load at 10:00 gets an
        /// expiry of 12:00.
        /// </summary>
        private readonly TimeSpan FallbackExpiresPeriod = TimeSpan.FromHours(2);

        public FeedLoader(HttpClient httpClient, IFeedParser feedParser, IFileSystem fileSystem)
        {
            this.httpClient = httpClient;
            this.feedParser = feedParser;
            this.fileSystem = fileSystem;
        }

        public Task<Feed> LoadFeed(Uri feedUri, NetworkCredential credential, int maxEpisodeCount)
        {
            return this.LoadFeed(new Feed(feedUri) { Credential = credential }, maxEpisodeCount);
        }

        public async Task<Feed> LoadFeed(Feed cachedFeed, int maxEpisodeCount)
        {
            // Declared outside the try so the zlib handler can tell whether parsing had already
            // produced a feed.
            Feed feed = null;
            try
            {
                HttpResponseMessage response = await this.Download(cachedFeed);
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    // The cached object is returned as is; its CacheExpires is not moved forward
                    // here.
                    return cachedFeed;
                }

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new FeedLoadException(FeedLoadExceptionReason.Authentication, null);
                    }

                    // A failing response that carries any headers is taken as the resource
                    // missing, one with none as the host being unavailable.
                    FeedLoadExceptionReason reason = response.Headers.Any() ? FeedLoadExceptionReason.NotFound : FeedLoadExceptionReason.UnavailableHost;
                    throw new FeedLoadException(reason, null);
                }

                Encoding encoding = this.GetResponseEncoding(response);
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                using (StreamReader reader = new StreamReader(stream, encoding))
                {
                    try
                    {
                        // TaskEx.Run moves the blocking parse off the calling context.
                        feed = await TaskEx.Run(() => this.feedParser.Parse(reader, maxEpisodeCount));
                        feed.Credential = cachedFeed.Credential;
                    }
                    catch (FeedLoadException)
                    {
                        // Rethrown unchanged so the parser's own reason is not replaced by Format.
                        throw;
                    }
                    catch (Exception e)
                    {
                        throw new FeedLoadException(FeedLoadExceptionReason.Format, e);
                    }
                    // Keeps the requested address so later refreshes go to the same place.
                    feed.Source = cachedFeed.Source;

                    if (response.Content.Headers.LastModified.HasValue)
                    {
                        feed.LastModified = response.Content.Headers.LastModified.Value;
                    }
                    if (response.Content.Headers.Expires.HasValue)
                    {
                        feed.CacheExpires = response.Content.Headers.Expires.Value;
                    }
                    else
                    {
                        feed.CacheExpires = DateTimeOffset.Now.Add(this.FallbackExpiresPeriod);
                    }
                    if (response.Headers.ETag != null)
                    {
                        // Tag includes the surrounding quotes, which is the form
                        // EntityTagHeaderValue needs when Download sends it back.
                        feed.ETag = response.Headers.ETag.Tag;
                    }

                    return feed;
                }
            }
            catch (ZlibException ex)
            {
                // A CRC error from the zlib stream after parsing succeeded is tolerated and the
                // parsed feed returned; any other zlib error, or one before parsing finished,
                // becomes a Format failure.
                if (feed != null && ex.Message.ToLowerInvariant().IndexOf("crc") != -1)
                {
                    return feed;
                }
                throw new FeedLoadException(FeedLoadExceptionReason.Format, ex);
            }
        }

        private Encoding GetResponseEncoding(HttpResponseMessage response)
        {
            if (response.Content.Headers.ContentType != null && !string.IsNullOrEmpty(response.Content.Headers.ContentType.CharSet))
            {
                string encoding = response.Content.Headers.ContentType.CharSet;
                // Quotes are trimmed because a charset may arrive quoted; "\"UTF-8\"" becomes
                // UTF-8.
                return this.GetEncoding(encoding.Trim(new[] { '"', '\'' }));
            }
            // Without a charset, UTF-8 is assumed.
            return Encoding.UTF8;
        }

        private Encoding GetEncoding(string encoding)
        {
            // These three names map to the project's own encoding classes and are checked before
            // the framework lookup.
            switch (encoding.ToLowerInvariant())
            {
                case "windows-1250": return new Windows1250Encoding();
                case "windows-1251": return new Windows1251Encoding();
                case "iso-8859-15": return new Iso885915Encoding();
            }
            try
            {
                return Encoding.GetEncoding(encoding);
            }
            catch (ArgumentException e)
            {
                // An unknown charset name is treated as a malformed response.
                throw new FeedLoadException(FeedLoadExceptionReason.Format, e);
            }
        }

        private async Task<HttpResponseMessage> Download(Feed feed)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, feed.Source);
            if (feed.Credential != null)
            {
                request.Headers.Authorization = CreateBasicAuthorizationHeader(feed.Credential);
            }
            if (feed.ETag != null)
            {
                // Sending the stored ETag lets the server answer 304 Not Modified.
                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(feed.ETag));
            }
            // MinValue marks that no Last-Modified value was recorded.
            if (feed.LastModified != DateTimeOffset.MinValue)
            {
                request.Headers.IfModifiedSince = feed.LastModified;
            }

            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed into
                // the parser instead of being buffered first.
                return await this.httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (HttpRequestException ex)
            {
                // No host answered.
                throw new FeedLoadException(FeedLoadExceptionReason.UnavailableHost, ex);
            }
        }

        private static AuthenticationHeaderValue CreateBasicAuthorizationHeader(NetworkCredential credential)
        {
            // Basic scheme: base64 of "user:password" in UTF-8; user a with password b gives
            // "a:b", sent as "YTpi".
            byte[] data = Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password);
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(data));
        }
    }
}
