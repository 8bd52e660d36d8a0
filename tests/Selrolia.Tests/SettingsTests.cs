/*
 * Checks settings, data usage, cache deletion, tile pinning and the agent log, driven through
 * AppTest commands. Settings are read back through a freshly resolved
 * IApplicationSettingsRepository and the ScheduledActionService task list. Tile state is read
 * through ShellTile.ActiveTiles. Subscribe prepares a feed with a chosen number of downloaded
 * episodes before the tests that need one.
 */
using System;
using System.Linq;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Selrolia.WindowsPhone;
using Selrolia.WindowsPhone.Model;
using Xunit;

namespace Selrolia.Tests
{
    public class SettingsTests : AppTest
    {
        private readonly byte[] media = TestServer.Wave(2);

        /// <summary>
        /// Opens the feed, sets its download count to episodeCount, saves, waits for that many
        /// cached episodes and then navigates back twice.
        /// </summary>
        private void Subscribe(string name, int episodeCount)
        {
            OpenFeed(Server.Feed(name, episodeCount, media), episodeCount);
            Do("tap SeriesSettingsCommand");
            Shows("StoreFeed: " + name);
            Do("set EpisodeDownloadCount " + episodeCount);
            Do("tap SaveSubscriptionCommand");
            Shows("CachedEpisodes: " + episodeCount + " item(s)");
            Do("back");
            Do("back");
        }

        private static string[] Tasks
        {
            // Type names are sorted so the comparison does not depend on registration order.
            get { return ScheduledActionService.GetActions<ScheduledTask>().Select(t => t.GetType().Name).OrderBy(n => n).ToArray(); }
        }

        [Fact]
        public void SettingsAreSavedOnBackAndReadAtTheNextStart()
        {
            Launch();
            // A fresh launch registers both a periodic and a resource-intensive task.
            Eventually(() => Tasks.SequenceEqual(new[] { "PeriodicTask", "ResourceIntensiveTask" }));
            // Resolves a new container on each call, so it reads what was persisted rather than
            // in-memory state.
            Func<ApplicationSettings> saved = () => CommonComposition.Create().Resolve<IApplicationSettingsRepository>().Get().Result;
            Eventually(() => saved().HasMigrationFlag(MigrationFlag.TileImages));
            Do("tap SettingsCommand");
            var page = Shows("ApplicationVersion: 1.0.0");
            Assert.Contains("DownloadOverWiFi: True", page);
            Assert.Contains("SelectedStoreIndex: 0", page);

            // Cancelling the cellular warning leaves DownloadOverWiFi on; the second attempt,
            // answered ok, turns it off.
            Answers.Enqueue("cancel");
            Assert.Contains("DownloadOverWiFi: True", Do("set DownloadOverWiFi False"));
            Assert.Contains("Downloading on a cellular connection", Questions.Single());
            Answers.Enqueue("ok");
            Assert.Contains("DownloadOverWiFi: False", Do("set DownloadOverWiFi False"));
            // Agent mode 0 removes both scheduled tasks once settings are saved on back.
            Do("set BackgroundAgentMode 0");
            Do("set SelectedStoreIndex 1");
            Do("tap SendFeedbackCommand");
            Do("tap ReviewCommand");
            Assert.IsType<MarketplaceReviewTask>(ShownTasks.All.Last());
            // The email task is second to last because the review task was shown after it.
            Assert.Equal("feedback@podcaster.example", ((EmailComposeTask)ShownTasks.All[ShownTasks.All.Count - 2]).To);

            Do("back");
            Eventually(() => Tasks.Length == 0);
            Eventually(() => saved().Store == "iTunes");
            // Saving settings keeps the TileImages migration flag set at startup.
            Assert.True(saved().HasMigrationFlag(MigrationFlag.TileImages));
            Assert.Contains("SelectedStoreIndex: 1", Do("tap SettingsCommand"));

            // A second launch reads the saved values and, with agent mode 0, registers no tasks.
            Launch();
            page = Do("tap SettingsCommand");
            Assert.Contains("BackgroundAgentMode: 0", page);
            Assert.Contains("DownloadOverWiFi: False", page);
            Assert.Contains("SelectedStoreIndex: 1", page);
            Assert.Empty(Tasks);
        }

        [Fact]
        public void DataUsageShowsTheDownloadedSizes()
        {
            Launch();
            Subscribe("radio", 2);
            Eventually(() => DownloadedFiles.Length == 2);

            Do("tap ViewDataUsageCommand");

            Shows("== /Views/DataUsage.xaml");
            // The 2-second media files are small enough to show as 0.00 MB, and episodes are
            // listed newest first.
            Shows("Feeds: 1 item(s)\n    [0] radio | DisplaySize: 0.00 MB | Episodes: radio 2 | DisplaySize: 0.00 MB, radio 1 | DisplaySize: 0.00 MB");
        }

        [Fact]
        public void DeleteAllCachedData()
        {
            Launch();
            Subscribe("radio", 1);
            Eventually(() => DownloadedFiles.Length == 1);

            Do("tap DeleteAllCacheCommand");

            // Cached data under cache/flat and the downloaded files go, but the subscription stays
            // listed.
            Eventually(() => store.GetFileNames("cache/flat/*").Length == 0);
            Assert.Empty(DownloadedFiles);
            Assert.Contains("[0] radio", Page);
        }

        [Fact]
        public void PinTheAppAndAFeedToStart()
        {
            Launch();
            Subscribe("radio", 2);
            Subscribe("news", 1);
            Shows("AudioSubscriptions: 2 item(s)");

            Do("tap PinToStartCommand");
            Shows("PinToStartCommand (off)");
            Do("tap PinFeedToStartCommand AudioSubscriptions/1");
            // Three tiles: the primary "/" tile, the cycle tile from PinToStartCommand and the
            // feed tile; index 1 in the list is radio, as the expected feed URI shows.
            Eventually(() => ShellTile.ActiveTiles.Count() == 3);
            Assert.Equal(new[] { "/", "/Views/SubscriptionList.xaml?cycle=1", "/Views/FeedDetails.xaml?subscriptionId=" + Stored.Single(s => s.Title == "radio").Guid.ToString("N") },
                ShellTile.ActiveTiles.Select(t => t.NavigationUri.OriginalString));
            // Pinning the same feed again adds no tile.
            Do("tap PinFeedToStartCommand AudioSubscriptions/1");
            Assert.Equal(3, ShellTile.ActiveTiles.Count());
            var feedTile = ShellTile.ActiveTiles.Last();
            // radio's tile counts its 2 unplayed episodes, while the app tiles count all 3 across
            // both feeds.
            Eventually(() => ((StandardTileData)feedTile.Data).Count == 2);
            Eventually(() => ((StandardTileData)ShellTile.ActiveTiles.First().Data).Count == 3);
            Eventually(() => ((CycleTileData)ShellTile.ActiveTiles.ElementAt(1).Data).Count == 3);

            Do("tap FeedDetailsCommand AudioSubscriptions/1");
            Do("tap Mark as Played CachedEpisodes/0");
            // Marking one episode played lowers the feed tile count to 1; unsubscribing then
            // removes that tile.
            Eventually(() => ((StandardTileData)feedTile.Data).Count == 1);
            Answers.Enqueue("ok");
            Do("tap UnsubscribeCommand");
            Eventually(() => ShellTile.ActiveTiles.Count() == 2);
        }

        [Fact]
        public void PinAFeedThatIsNotSubscribedYet()
        {
            Launch();
            OpenFeed(Server.Feed("radio", 2, media), 2);

            // Pinning a feed that is not subscribed also subscribes to it, adding one tile beside
            // the primary one.
            Do("tap PinToStartCommand");

            Shows("IsSubscribed: True");
            Eventually(() => ShellTile.ActiveTiles.Count() == 2);
            Shows("PinToStartCommand (off)");
        }

        [Fact]
        public void ViewTheAgentLog()
        {
            Launch();
            // Runs the background agent once so the log has a finished entry.
            Do("agent");

            var page = Do("tap ViewAgentLogCommand");

            Assert.Contains("== /Views/ViewAgentLog.xaml", page);
            Assert.Contains("Agent finished", page);
        }
    }
}
