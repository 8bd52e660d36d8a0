/*
 * Tests rules shared by the app's parts. The "redundant" file system keeps the last complete
 * content of a file when a write is cut off or its source breaks. The feed parser keeps only
 * episodes with enclosures, newest first, and reads letter time zones. The feed cache stores feed
 * images locally and falls back to bundled album art. Each test starts from the empty storage and
 * fresh test server that PhoneTest provides.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using Selrolia.WindowsPhone;
using Selrolia.WindowsPhone.Model;
using Xunit;

namespace Selrolia.Tests
{
    public class CommonRulesTests : PhoneTest
    {
        private static string ReadAll(IFileSystem fileSystem, string path)
        {
            using (var reader = new StreamReader(fileSystem.OpenRead(path)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// When finish is false the stream is left open, like a process that ends mid-write; Flush
        /// pushes the bytes out first, so only the missing Dispose sets the cut-off write apart.
        /// </summary>
        private static void Write(IFileSystem fileSystem, string path, string text, bool finish = true)
        {
            var stream = fileSystem.OpenWrite(path);
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            if (finish)
                stream.Dispose();
        }

        [Fact]
        public void AWriteCutOffLeavesThePreviousContentReadable()
        {
            var fileSystem = CommonComposition.Create().ResolveNamed<IFileSystem>("redundant");
            fileSystem.CreateDirectory(@"cache\flat").Wait();
            Write(fileSystem, @"cache\flat\feed", "first");

            // The unfinished write must not show: reads still give the old content, and no extra
            // file name is listed.
            Write(fileSystem, @"cache\flat\feed", "second, cut off", finish: false);
            Assert.Equal("first", ReadAll(fileSystem, @"cache\flat\feed"));
            Assert.Equal(new[] { "feed" }, fileSystem.GetFiles(@"cache\flat\*"));

            // terminated after the new content was complete, before it replaced the old
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            // Puts a complete .written file beside the feed by hand, as a write that ended before
            // replacing the old file would leave it; the file system must then list only feed and
            // read the new content from it.
            using (var file = new StreamWriter(store.CreateFile("cache/flat/feed.written")))
                file.Write("third");
            Assert.Equal(new[] { "feed" }, fileSystem.GetFiles(@"cache\flat\*"));
            Assert.Equal("third", ReadAll(fileSystem, @"cache\flat\feed"));

            Write(fileSystem, @"cache\flat\feed", "fourth");
            Assert.Equal("fourth", ReadAll(fileSystem, @"cache\flat\feed"));
            // After a finished write, no .written file remains in the folder.
            Assert.DoesNotContain(store.GetFileNames("cache/flat/*"), name => name.EndsWith(".written"));

            // a copy whose source breaks off
            var files = store.GetFileNames("cache/flat/*");
            // GetAwaiter().GetResult() rethrows the IOException itself rather than an
            // AggregateException, so ThrowsAny can match it.
            Assert.ThrowsAny<IOException>(() => fileSystem.WriteAllBytesAsync(@"cache\flat\feed", new BrokenStream(Encoding.UTF8.GetBytes("fifth, broken off"))).GetAwaiter().GetResult());
            Assert.Equal("fourth", ReadAll(fileSystem, @"cache\flat\feed"));
            Assert.Equal(files, store.GetFileNames("cache/flat/*"));
        }

        /// <summary>A download whose connection breaks after its first bytes.</summary>
        private class BrokenStream : MemoryStream
        {
            public BrokenStream(byte[] bytes) : base(bytes)
            {
            }

            /// <summary>
            /// The first read hands out at most four bytes; every later read, once Position has
            /// moved, throws, so a copy gets part of the content and then fails.
            /// </summary>
            public override System.Threading.Tasks.ValueTask<int> ReadAsync(Memory<byte> buffer, System.Threading.CancellationToken cancellationToken = default)
            {
                if (Position > 0)
                    throw new IOException("The connection was reset.");
                return base.ReadAsync(buffer.Slice(0, 4), cancellationToken);
            }
        }

        [Fact]
        public void RssParserKeepsTheNewestEpisodesWithTheirEnclosures()
        {
            var parser = CommonComposition.Create().Resolve<IFeedParser>();
            var date = new DateTimeOffset(2026, 3, 1, 20, 15, 0, TimeSpan.FromHours(2));
            // Three items: the newest by date has no enclosure, so the parser must skip it, which
            // makes New the newest episode it keeps.
            var rss = TestServer.Rss("Video feed",
                ("Old", date, new Uri("http://127.0.0.1/old.mp4"), "video/mp4"),
                ("No enclosure", date.AddDays(2), null, null),
                ("New", date.AddDays(1), new Uri("http://127.0.0.1/new.m4v?x=1"), "video/x-m4v"));

            // Swaps the numeric offsets of the two item dates for the single-letter zones K and Z;
            // the assertions expect these to read as ten hours behind UTC and as UTC.
            var zoned = TestServer.Rss("Zones", ("K", date, new Uri("http://127.0.0.1/k.mp3"), "audio/mpeg"), ("Z", date.AddDays(1), new Uri("http://127.0.0.1/z.mp3"), "audio/mpeg"))
                .Replace("Sun, 01 Mar 2026 20:15:00 +0200", "Sun, 01 Mar 2026 20:15:00 K").Replace("Mon, 02 Mar 2026 20:15:00 +0200", "Mon, 02 Mar 2026 20:15:00 Z");

            // The second argument limits the episode count: 1 keeps only New, and 0 keeps both
            // episodes that have enclosures.
            var newest = parser.Parse(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(rss))), 1);
            var all = parser.Parse(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(rss))), 0);

            var episode = newest.Episodes.Single();
            Assert.Equal("New", episode.Title);
            Assert.Equal(date.AddDays(1), episode.Date);
            Assert.Equal(TimeSpan.FromSeconds(62), episode.Duration);
            // Extension and media type follow the enclosure's URL and type, and the feed as a
            // whole reports Video too.
            Assert.Equal(".m4v", episode.FileExtension);
            Assert.Equal(1234, episode.SizeInBytes);
            Assert.Equal(MediaType.Video, episode.MediaType);
            Assert.Equal(MediaType.Video, newest.MediaType);
            Assert.Equal("A test feed", newest.Description);
            Assert.Equal(new[] { "New", "Old" }, all.Episodes.Select(e => e.Title));
            var zones = parser.Parse(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(zoned))), 0).Episodes;
            Assert.Equal(new DateTimeOffset(2026, 3, 1, 20, 15, 0, TimeSpan.FromHours(-10)), zones.Single(e => e.Title == "K").Date);
            Assert.Equal(new DateTimeOffset(2026, 3, 2, 20, 15, 0, TimeSpan.Zero), zones.Single(e => e.Title == "Z").Date);
        }
    
        [Fact]
        public void FeedImagesAreCachedAndTheDefaultStandsInForAMissingOne()
        {
            // Bytes from TestServer.Wave served as image/png; the test only compares bytes, so
            // their content does not matter.
            var image = TestServer.Wave(1);
            Server.Content("cover.png", image, "image/png");
            var feedCache = CommonComposition.Create().Resolve<IFeedCache>();
            var feed = new Feed(Server.Uri("feed")) { SubscriptionId = Guid.NewGuid(), ImageUri = Server.Uri("cover.png") };
            var missing = new Feed(Server.Uri("other")) { SubscriptionId = Guid.NewGuid(), ImageUri = Server.Uri("missing.png") };
            // Reads the image at the now-playing size on the UI thread and returns its bytes.
            Func<Feed, byte[]> nowPlaying = f => OnUiThread(async () =>
            {
                using (var stream = await feedCache.GetFeedImage(f, MediaHistoryInfo.NowPlayingImage))
                {
                    var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            });

            Assert.Equal(image, nowPlaying(feed));
            // After the first fetch the feed's ImageUri points into isolated storage, and the
            // second call makes no new request, as the single log entry for cover.png shows.
            Assert.Equal("isostore", feed.ImageUri.Scheme);
            Assert.Equal(image, nowPlaying(feed));
            Assert.Single(Server.Log, entry => entry.Key == "cover.png");
            Assert.True(IsolatedStorageFile.GetUserStoreForApplication().FileExists(feed.TileImageUri.AbsolutePath.TrimStart('/')));
            // Shares only the SubscriptionId and points at a port nothing listens on, so getting
            // the same bytes shows they came from the cached copy.
            var unreachable = new Feed(Server.Uri("feed")) { SubscriptionId = feed.SubscriptionId, ImageUri = new Uri("http://127.0.0.1:1/cover.png") };
            Assert.Equal(image, nowPlaying(unreachable));

            // A feed whose image is missing on the server yields the default album art shipped in
            // the Assets folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "DefaultAlbumArt.png")), nowPlaying(missing));
        }
    }
}
