/*
 * Exercises the app's services against a local test server and isolated storage, each test
 * building its own container from CommonComposition. Results are observed in two ways. One is
 * messages posted through IMessenger, either collected into lists or answered in place. The other
 * is a second container created afterwards, which can only see what the first one saved. Covered
 * are stored subscriptions with credentials, synchronization of a feed's newest episodes, feed
 * loading errors and decoding, saved settings, live tiles and cache cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Phone.Shell;
using Selrolia.WindowsPhone;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Model.Tiles;
using Xunit;

namespace Selrolia.Tests
{
    public class CommonTests : PhoneTest
    {
        /// <summary>
        /// Episode dates count up from this instant, so a higher episode number means a newer
        /// episode.
        /// </summary>
        private static readonly DateTimeOffset Today = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.FromHours(1));

        /// <summary>
        /// Serves an RSS feed at path with episodes numbered 1 to episodeCount, each dated one more
        /// day after Today and carrying an mp3 enclosure. The headers argument lets a test add
        /// response headers. Returns the feed URL.
        /// </summary>
        private Uri ServeFeed(string path, int episodeCount, Action<HttpListenerResponse> headers = null)
        {
            var items = Enumerable.Range(1, episodeCount)
                .Select(i => ("Episode " + i, Today.AddDays(i), Server.Uri("media/" + i + ".mp3"), "audio/mpeg"))
                .ToArray();
            Server.Content(path, Encoding.UTF8.GetBytes(TestServer.Rss("Test feed", items)), "application/rss+xml", headers);
            return Server.Uri(path);
        }

        [Fact]
        public void SubscriptionIsStoredAndReadBackWithItsCredential()
        {
            var container = CommonComposition.Create();
            var created = new List<SubscriptionCreated>();
            // Collects each SubscriptionCreated message, so the test can check that the very
            // instance passed in was the one announced.
            container.Resolve<IMessenger>().Subscribe<SubscriptionCreated>(created.Add);
            var subscription = new Subscription(Server.Uri("feed")) { Title = "Stored", Credential = new NetworkCredential("listener", "s3cret-pass") };

            container.Resolve<ISubscriptionService>().CreateSubscription(subscription).Wait();

            // A fresh container holds nothing in memory, so what it returns was read back from
            // storage.
            var stored = CommonComposition.Create().Resolve<ISubscriptionService>().GetSubscriptions().Result.Single();
            Assert.Same(subscription, created.Single().Subscription);
            Assert.Equal(subscription.Guid, stored.Guid);
            Assert.Equal("Stored", stored.Title);
            Assert.Equal("listener", stored.Credential.UserName);
            Assert.Equal("s3cret-pass", stored.Credential.Password);
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            byte[] bytes;
            // The raw file must not contain the password as UTF-8 text.
            using (var file = store.OpenFile("subscriptions", FileMode.Open))
            {
                bytes = new byte[file.Length];
                file.Read(bytes, 0, bytes.Length);
                Assert.DoesNotContain("s3cret-pass", Encoding.UTF8.GetString(bytes));
            }

            // a read that fails once is tried again
            using (var file = store.CreateFile("subscriptions"))
                file.Write(new byte[] { 0x0A, 0xFF, 0xFF, 0xFF }, 0, 4);
            var service = CommonComposition.Create().Resolve<ISubscriptionService>();
            Assert.ThrowsAny<Exception>(() => service.GetSubscriptions().Result);
            using (var file = store.CreateFile("subscriptions"))
                file.Write(bytes, 0, bytes.Length);
            Assert.Equal(subscription.Guid, service.GetSubscriptions().Result.Single().Guid);
        }

        [Fact]
        public void SynchronizeKeepsTheNewestEpisodesAndSkipsAnUnchangedFeed()
        {
            // The Expires value is already in the past; the later 304 in the server log shows that
            // the second synchronize still reached the server.
            var feedUri = ServeFeed("feed", 3, response => response.Headers["Expires"] = "Mon, 01 Dec 2025 00:00:00 GMT");
            var container = CommonComposition.Create();
            var messenger = container.Resolve<IMessenger>();
            var enqueued = new List<EnqueDownloads>();
            var synchronized = new List<FeedSynchronized>();
            messenger.Subscribe<EnqueDownloads>(enqueued.Add);
            messenger.Subscribe<FeedSynchronized>(synchronized.Add);
            var feedCache = container.Resolve<IFeedCache>();
            var subscriptionService = container.Resolve<ISubscriptionService>();
            // Keeps two of the three episodes, newest first.
            var subscription = new Subscription(feedUri) { SynchronizedEpisodeCount = 2, NewestFirst = true };

            OnUiThread(async () =>
            {
                await subscriptionService.CreateSubscription(subscription);
                await feedCache.Synchronize(subscription, SynchronizeOptions.None);
            });

            var feed = feedCache.GetFeedDetails(subscription.Guid).Result;
            // The feed holds the two newest episodes, newest first, while the download request
            // lists them oldest first.
            Assert.Equal(new[] { "Episode 3", "Episode 2" }, feed.Episodes.Select(e => e.Title));
            Assert.Equal(new[] { "Episode 2", "Episode 3" }, enqueued.Single().Episodes.Select(e => e.Title));
            Assert.All(feed.Episodes, e => Assert.Equal(DownloadStatus.Pending, e.DownloadStatus));
            Assert.Same(subscription, synchronized.Single().Subscription);
            Assert.Equal("Test feed", subscription.Title);

            // The feed is unchanged, so the server answers 304 and no second FeedSynchronized is
            // posted.
            OnUiThread(() => feedCache.Synchronize(subscription, SynchronizeOptions.None));

            Assert.Equal(304, Server.Log.Last().Value);
            Assert.Single(synchronized);

            // Marks Episode 3, first in the newest-first list, as downloaded; the cache summary
            // appears some time after UpdateFeedStatus, so the test waits for it.
            feed.Episodes[0].DownloadStatus = DownloadStatus.Downloaded;
            OnUiThread(() => feedCache.UpdateFeedStatus(feed));

            Eventually(() => subscription.CacheSummary != null);
            // With one of the two episodes downloaded, the summary counts one unplayed episode and
            // names the newest one as the latest.
            Assert.Equal(1, subscription.CacheSummary.UnplayedEpisodeCount);
            Assert.Equal("Episode 3", subscription.CacheSummary.LatestEpisodeTitle);
        }

        [Fact]
        public void FeedLoaderReportsErrorsAndDecodesCompressedAndWindows1250Feeds()
        {
            var loader = CommonComposition.Create().Resolve<IFeedLoader>();
            // Answers 401 unless the request carries Basic credentials for user and pass, encoded
            // as UTF-8 and then Base64.
            Server.Route("private", context =>
            {
                if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pass")))
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                var body = Encoding.UTF8.GetBytes(TestServer.Rss("Private feed"));
                context.Response.OutputStream.Write(body, 0, body.Length);
            });
            Server.Content("page.html", "<html><body>Not a feed</body></html>", "text/html");
            // Windows-1250 is not built into .NET Core; registering the code page provider makes
            // GetEncoding(1250) work.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var czech = Encoding.GetEncoding(1250).GetBytes(TestServer.Rss("Příliš žluťoučký kůň"));
            // Sends the Windows-1250 bytes gzip-compressed, with both the charset and the
            // Content-Encoding announced in the headers.
            Server.Route("czech", context =>
            {
                context.Response.ContentType = "application/rss+xml; charset=windows-1250";
                context.Response.Headers["Content-Encoding"] = "gzip";
                // leaveOpen is true, so disposing the GZipStream flushes the compressed data
                // without closing the response stream.
                using (var gzip = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal, true))
                    gzip.Write(czech, 0, czech.Length);
            });

            // Each failure surfaces as a FeedLoadException, and its Reason tells the cases apart:
            // missing credentials, an HTML page, and a path with no registered content.
            var unauthorized = Assert.ThrowsAny<FeedLoadException>(() => loader.LoadFeed(Server.Uri("private"), null, 0).GetAwaiter().GetResult());
            var notAFeed = Assert.ThrowsAny<FeedLoadException>(() => loader.LoadFeed(Server.Uri("page.html"), null, 0).GetAwaiter().GetResult());
            var missing = Assert.ThrowsAny<FeedLoadException>(() => loader.LoadFeed(Server.Uri("missing"), null, 0).GetAwaiter().GetResult());

            Assert.Equal(FeedLoadExceptionReason.AuthenticationRequired, unauthorized.Reason);
            Assert.Equal(FeedLoadExceptionReason.UnsupportedFormat, notAFeed.Reason);
            Assert.Equal(FeedLoadExceptionReason.DownloadError, missing.Reason);
            Assert.Equal("Private feed", loader.LoadFeed(Server.Uri("private"), new NetworkCredential("user", "pass"), 0).Result.Title);
            // The non-ASCII title comes out right only if both the gzip body and the declared
            // charset are handled.
            Assert.Equal("Příliš žluťoučký kůň", loader.LoadFeed(Server.Uri("czech"), null, 0).Result.Title);
        }

        [Fact]
        public void ApplicationSettingsAreSavedAndReadBack()
        {
            var container = CommonComposition.Create();
            var controller = container.Resolve<ApplicationSettingsController>();
            var settings = controller.ApplicationSettings.Clone();
            settings.Store = "iTunes";
            settings.TransferPreferences = TransferPreferences.AllowCarrierNetwork | TransferPreferences.AllowRoaming;
            settings.BackgroundAgentMode = BackgroundAgentMode.SyncOnly;

            // The message alone triggers saving; a fresh repository then polls until the stored
            // Store value changes, since the save may finish later.
            container.Resolve<IMessenger>().Post(new ApplicationSettingsUpdated(settings));

            var repository = CommonComposition.Create().Resolve<IApplicationSettingsRepository>();
            Eventually(() => repository.Get().Result.Store == "iTunes");
            var stored = repository.Get().Result;
            // The two flags set above are expected to read back as AllowCellularAndBattery.
            Assert.Equal(TransferPreferences.AllowCellularAndBattery, stored.TransferPreferences);
            Assert.Equal(BackgroundAgentMode.SyncOnly, stored.BackgroundAgentMode);
        }

        [Fact]
        public void LiveTilesShowUnplayedCountsAndFollowTheSubscription()
        {
            var container = CommonComposition.Create();
            var messenger = container.Resolve<IMessenger>();
            var subscriptionService = container.Resolve<ISubscriptionService>();
            var liveTiles = container.Resolve<LiveTileController>();
            // A ready-made cache summary gives the tiles their count and back text without
            // synchronizing any feed.
            var subscription = new Subscription(Server.Uri("feed"))
            {
                Title = "Tiled",
                CacheSummary = new SubscriptionCacheSummary { EpisodeCount = 4, UnplayedEpisodeCount = 3, LatestEpisodeTitle = "Newest" }
            };
            subscriptionService.CreateSubscription(subscription).Wait();
            // Asks through the messenger whether the subscription has a pinned tile; a handler
            // fills in IsPinned on the posted query object.
            Func<bool> isPinned = () =>
            {
                var query = new QueryLiveTile(subscription.Guid);
                messenger.Post(query);
                return query.IsPinned;
            };

            // PhoneTest leaves only the primary tile, and its count becomes 3, the unplayed count
            // from the summary.
            liveTiles.UpdateLiveTiles(subscriptionService.GetSubscriptions().Result);
            Assert.Equal(3, ((StandardTileData)ShellTile.ActiveTiles.Single().Data).Count);
            Assert.False(isPinned());

            // Pinning happens in response to the message and is waited for with Eventually; the
            // new tile is the last active one.
            messenger.Post(new PinToStart(subscription.Guid));
            Eventually(isPinned);
            var feedTile = (StandardTileData)ShellTile.ActiveTiles.Last().Data;
            Assert.Equal(3, feedTile.Count);
            Assert.Equal("Newest", feedTile.BackContent);

            // Unsubscribing must remove the pinned tile as well.
            subscriptionService.Unsubscribe(subscription.Guid).Wait();
            Eventually(() => !isPinned());
        }

        [Fact]
        public void CleanupRemovesTheCacheOfAnUnsubscribedFeed()
        {
            var feedUri = ServeFeed("feed", 2);
            var container = CommonComposition.Create();
            var feedCache = container.Resolve<IFeedCache>();
            var subscriptionService = container.Resolve<ISubscriptionService>();
            var subscription = new Subscription(feedUri) { SynchronizedEpisodeCount = 2, NewestFirst = true };
            OnUiThread(async () =>
            {
                await subscriptionService.CreateSubscription(subscription);
                await feedCache.Synchronize(subscription, SynchronizeOptions.None);
            });
            // Backslashes become slashes for isolated storage; a one-byte file is written where
            // the episode's download would go, giving the cleanup a file to delete.
            var episodePath = feedCache.GetEpisodeDownloadPath(feedCache.GetFeedDetails(subscription.Guid).Result.Episodes[0]).Replace('\\', '/');
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            using (var file = store.CreateFile(episodePath))
                file.WriteByte(1);

            OnUiThread(async () =>
            {
                await subscriptionService.Unsubscribe(subscription.Guid);
                // Cleanup is given the subscriptions that remain, so everything cached for the
                // removed one must go: its feed details, the episode file and the episode's
                // folder.
                await feedCache.CleanupCache(await subscriptionService.GetSubscriptions());
            });

            Assert.Null(feedCache.GetFeedDetails(subscription.Guid).Result);
            Assert.False(store.FileExists(episodePath));
            Assert.False(store.DirectoryExists(Path.GetDirectoryName(episodePath)));
        }
    }
}
