using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using Selrolia.WindowsPhone;
using Selrolia.WindowsPhone.Model;
using Xunit;

namespace Selrolia.Tests
{
    public class AgentTests : PhoneTest
    {
        private readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

        /// <summary>
        /// Stores a subscription to a test-server feed built from name, episodeCount and media, and
        /// blocks until the subscription service has finished; summary, when given, is set as the
        /// cache summary before any synchronization.
        /// </summary>
        private Subscription Subscribe(string name, byte[] media, int episodeCount, SubscriptionCacheSummary summary = null)
        {
            var subscription = new Subscription(Server.Feed(name, episodeCount, media)) { SynchronizedEpisodeCount = (short)episodeCount, NewestFirst = true, CacheSummary = summary };
            CommonComposition.Create().Resolve<ISubscriptionService>().CreateSubscription(subscription).Wait();
            return subscription;
        }

        private static ScheduledTask Launch(ScheduledTask task)
        {
            // ScheduledActionService.Add rejects a name that is already scheduled, so a task left
            // by an earlier test is removed first.
            if (ScheduledActionService.Find(task.Name) != null)
                ScheduledActionService.Remove(task.Name);
            ScheduledActionService.Add(task);
            // The wait below ends once LastExitReason leaves None, so the returned task has
            // already exited.
            ScheduledActionService.LaunchForTest(task.Name, TimeSpan.Zero);
            Eventually(() => task.LastExitReason != AgentExitReason.None);
            return task;
        }

        private byte[] ReadFile(string path)
        {
            // Download paths may carry backslashes, so they are changed to forward slashes before
            // the store opens them.
            using (var file = store.OpenFile(path.Replace('\\', '/'), FileMode.Open))
            {
                var bytes = new byte[file.Length];
                file.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        [Fact]
        public void ResourceIntensiveTaskSynchronizesDownloadsResumingAndUpdatesTiles()
        {
            var media = TestServer.Wave(2);
            var synchronized = Subscribe("synced", media, 2);
            Subscribe("fresh", media, 1, new SubscriptionCacheSummary { EpisodeCount = 2, UnplayedEpisodeCount = 2 });
            var container = CommonComposition.Create();
            var feedCache = container.Resolve<IFeedCache>();
            OnUiThread(() => feedCache.Synchronize(synchronized, SynchronizeOptions.None));
            var partial = feedCache.GetFeedDetails(synchronized.Guid).Result.Episodes.First(e => e.Title == "synced 1");
            // Only the first 1000 bytes of the media are written, which leaves a partial download
            // for the agent to resume.
            using (var file = store.CreateFile(feedCache.GetEpisodeDownloadPath(partial).Replace('\\', '/')))
                file.Write(media, 0, 1000);

            var task = Launch(new ResourceIntensiveTask("Selrolia.Sync"));

            Assert.Equal(AgentExitReason.Completed, task.LastExitReason);
            var feeds = CommonComposition.Create().Resolve<IFeedCache>().GetFeeds().Result.ToList();
            // The fresh feed was never synchronized, so the agent must cache it as well as finish
            // every episode of both feeds.
            Assert.Equal(new[] { "fresh 1", "synced 1", "synced 2" }, feeds.SelectMany(f => f.Episodes).Select(e => e.Title).OrderBy(t => t));
            foreach (var episode in feeds.SelectMany(f => f.Episodes))
            {
                Assert.Equal(DownloadStatus.Downloaded, episode.DownloadStatus);
                Assert.Equal(media, ReadFile(feedCache.GetEpisodeDownloadPath(episode)));
            }
            // A 206 for synced1.wav and no 200 shows that the 1000-byte file was resumed with a
            // partial-content request rather than downloaded again.
            Assert.Contains(Server.Log, entry => entry.Key == "synced1.wav" && entry.Value == 206);
            Assert.DoesNotContain(Server.Log, entry => entry.Key == "synced1.wav" && entry.Value == 200);
            Assert.Equal(2, ((StandardTileData)ShellTile.ActiveTiles.Single().Data).Count);
            Assert.Contains("Agent finished", Encoding.UTF8.GetString(ReadFile("agent.log")));
        }

        [Fact]
        public void PeriodicTaskOnlyUpdatesTheTiles()
        {
            Subscribe("feed", TestServer.Wave(1), 1, new SubscriptionCacheSummary { EpisodeCount = 3, UnplayedEpisodeCount = 3 });
            // Requests made while subscribing are cleared, so the empty check below sees only what
            // the agent asked for.
            Server.Log.Clear();

            var task = Launch(new PeriodicTask("Selrolia.Tiles"));

            Assert.Equal(AgentExitReason.Completed, task.LastExitReason);
            // The count of 3 matches the cache summary, while the empty log and empty feed cache
            // show the periodic agent neither fetched nor cached a feed.
            Assert.Equal(3, ((StandardTileData)ShellTile.ActiveTiles.Single().Data).Count);
            Assert.Empty(Server.Log);
            Assert.Empty(CommonComposition.Create().Resolve<IFeedCache>().GetFeedIds().Result);
        }

        [Fact]
        public void AudioAgentPlaysAndSavesThePosition()
        {
            var subscription = Subscribe("audio", TestServer.Wave(20), 1);
            var feedCache = CommonComposition.Create().Resolve<IFeedCache>();
            OnUiThread(() => feedCache.Synchronize(subscription, SynchronizeOptions.None));
            var episode = feedCache.GetFeedDetails(subscription.Guid).Result.Episodes.Single();
            Func<Episode> saved = () => CommonComposition.Create().Resolve<IFeedCache>().GetEpisode(subscription.Guid, episode.Id).Result;
            var player = BackgroundAudioPlayer.Instance;

            player.Track = new AudioTrack(episode.Uri, episode.Title, "", "", null, TrackData.FromEpisode(episode).ToString(), EnabledPlayerControls.All);
            Eventually(() => player.PlayerState == PlayState.Playing);
            Assert.Equal(TimeSpan.FromSeconds(20), player.Track.Duration);

            player.Pause();
            Eventually(() => player.PlayerState == PlayState.Paused);
            player.Position = TimeSpan.FromSeconds(15);
            Eventually(() => player.Position == TimeSpan.FromSeconds(15));
            // From 15 seconds, Rewind must reach 5 and FastForward 15 again, which is a 10-second
            // step each way.
            player.Rewind();
            Eventually(() => player.Position == TimeSpan.FromSeconds(5));
            player.FastForward();
            Eventually(() => player.Position == TimeSpan.FromSeconds(15));
            // The feed has one episode, so SkipNext followed by Stop must leave the same track
            // loaded.
            player.SkipNext();
            player.Stop();
            Eventually(() => player.PlayerState == PlayState.Stopped);
            Assert.Equal(episode.Title, player.Track.Title);
            Eventually(() => saved().LastPlayed != DateTimeOffset.MinValue);

            // Half a second before the 20-second end, playback runs out, the track is cleared, and
            // the episode must be saved as played with a 20-second duration.
            player.Position = TimeSpan.FromSeconds(19.5);
            player.Play();
            Eventually(() => player.Track == null);
            Eventually(() => saved().Played);
            Assert.Equal(TimeSpan.FromSeconds(20), saved().Duration);
        }
    }
}
