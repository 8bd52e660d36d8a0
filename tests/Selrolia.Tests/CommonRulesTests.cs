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

            Write(fileSystem, @"cache\flat\feed", "second, cut off", finish: false);
            Assert.Equal("first", ReadAll(fileSystem, @"cache\flat\feed"));
            Assert.Equal(new[] { "feed" }, fileSystem.GetFiles(@"cache\flat\*"));

            // terminated after the new content was complete, before it replaced the old
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            using (var file = new StreamWriter(store.CreateFile("cache/flat/feed.written")))
                file.Write("third");
            Assert.Equal(new[] { "feed" }, fileSystem.GetFiles(@"cache\flat\*"));
            Assert.Equal("third", ReadAll(fileSystem, @"cache\flat\feed"));

            Write(fileSystem, @"cache\flat\feed", "fourth");
            Assert.Equal("fourth", ReadAll(fileSystem, @"cache\flat\feed"));
            Assert.DoesNotContain(store.GetFileNames("cache/flat/*"), name => name.EndsWith(".written"));
        }

        [Fact]
        public void RssParserKeepsTheNewestEpisodesWithTheirEnclosures()
        {
            var parser = CommonComposition.Create().Resolve<IFeedParser>();
            var date = new DateTimeOffset(2026, 3, 1, 20, 15, 0, TimeSpan.FromHours(2));
            var rss = TestServer.Rss("Video feed",
                ("Old", date, new Uri("http://127.0.0.1/old.mp4"), "video/mp4"),
                ("No enclosure", date.AddDays(2), null, null),
                ("New", date.AddDays(1), new Uri("http://127.0.0.1/new.m4v?x=1"), "video/x-m4v"));

            var newest = parser.Parse(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(rss))), 1);
            var all = parser.Parse(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(rss))), 0);

            var episode = newest.Episodes.Single();
            Assert.Equal("New", episode.Title);
            Assert.Equal(date.AddDays(1), episode.Date);
            Assert.Equal(TimeSpan.FromSeconds(62), episode.Duration);
            Assert.Equal(".m4v", episode.FileExtension);
            Assert.Equal(1234, episode.SizeInBytes);
            Assert.Equal(MediaType.Video, episode.MediaType);
            Assert.Equal(MediaType.Video, newest.MediaType);
            Assert.Equal("A test feed", newest.Description);
            Assert.Equal(new[] { "New", "Old" }, all.Episodes.Select(e => e.Title));
        }
    
        [Fact]
        public void FeedImagesAreCachedAndTheDefaultStandsInForAMissingOne()
        {
            var image = TestServer.Wave(1);
            Server.Content("cover.png", image, "image/png");
            var feedCache = CommonComposition.Create().Resolve<IFeedCache>();
            var feed = new Feed(Server.Uri("feed")) { SubscriptionId = Guid.NewGuid(), ImageUri = Server.Uri("cover.png") };
            var missing = new Feed(Server.Uri("other")) { SubscriptionId = Guid.NewGuid(), ImageUri = Server.Uri("missing.png") };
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
            Assert.Equal("isostore", feed.ImageUri.Scheme);
            Assert.Equal(image, nowPlaying(feed));
            Assert.Single(Server.Log, entry => entry.Key == "cover.png");
            Assert.True(IsolatedStorageFile.GetUserStoreForApplication().FileExists(feed.TileImageUri.AbsolutePath.TrimStart('/')));

            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "DefaultAlbumArt.png")), nowPlaying(missing));
        }
    }
}
