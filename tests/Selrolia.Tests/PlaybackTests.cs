/*
 * End-to-end playback checks run against the app through the AppTest helpers. Each test seeds or
 * subscribes to a feed on the test server, drives the UI with text commands, and then inspects the
 * shared BackgroundAudioPlayer or VideoPlayer instance and the cached feed. Downloaded prepares a
 * subscription with one downloaded episode and its details page open. Saved rereads that episode
 * from the cache, and Near compares player positions with a tolerance. Checks on players and saved
 * state go through Eventually, because playback and persistence catch up after the command
 * returns.
 */
using System;
using System.Linq;
using Microsoft.Devices;
using Microsoft.Phone.BackgroundAudio;
using Selrolia.WindowsPhone.Model;
using Xunit;

namespace Selrolia.Tests
{
    public class PlaybackTests : AppTest
    {
        private readonly BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;

        /// <summary>
        /// Rereads the cached feed on each call, so repeated calls inside Eventually see later
        /// saves of the first episode.
        /// </summary>
        private Episode Saved(Subscription subscription)
        {
            return CachedFeed(subscription).Episodes.First();
        }

        private static void Near(double seconds, TimeSpan position)
        {
            // Accepts from half a second before to four seconds after the expected time, since
            // playback keeps running between the action and the check; Near(10, 12.3 s) passes and
            // Near(10, 9.4 s) fails.
            Assert.InRange(position.TotalSeconds, seconds - 0.5, seconds + 4);
        }

        /// <summary>A subscription with one downloaded episode, its details open.</summary>
        private Subscription Downloaded(int seconds, string type = "audio/wav")
        {
            // A "radio" feed with a single episode whose media is a wave of the given length; the
            // test then waits for its file to be downloaded.
            var subscription = Seed(Server.Feed("radio", 1, TestServer.Wave(seconds), type), 1);
            Launch();
            Eventually(() => DownloadedFiles.Length == 1);
            // Video types are listed under VideoSubscriptions and everything else under
            // AudioSubscriptions, so the tap must pick the matching list.
            Do(type.StartsWith("video") ? "tap FeedDetailsCommand VideoSubscriptions/0" : "tap FeedDetailsCommand AudioSubscriptions/0");
            // Waiting for these commands confirms the details page lists the cached episode before
            // a test taps it.
            Shows("commands: Mark as Played, delete");
            return subscription;
        }

        [Fact]
        public void PlayAnAudioEpisode()
        {
            var subscription = Downloaded(20);

            Do("tap PlayEpisodeCommand CachedEpisodes/0");

            var page = Shows("Track: radio 1");
            Assert.Contains("== /Views/NowPlaying.xaml", page);
            Eventually(() => player.PlayerState == PlayState.Playing);
            // A downloaded episode plays from a relative local URI; the streaming test below
            // expects an absolute one.
            Assert.False(player.Track.Source.IsAbsoluteUri);
            Assert.Equal(TimeSpan.FromSeconds(20), player.Track.Duration);
            // LastPlayed starts at DateTimeOffset.MinValue, so any other value means playing
            // stamped the episode.
            Eventually(() => Saved(subscription).LastPlayed != DateTimeOffset.MinValue);
            // The history entry carries the subscription Guid in "N" format (32 hex digits, no
            // hyphens), the same form the deep-link test passes back in.
            Eventually(() => MediaHistory.Instance.NowPlaying != null && MediaHistory.Instance.NowPlaying.PlayerContext["subscriptionId"] == subscription.Guid.ToString("N"));
            Assert.Equal("recent", MediaHistory.Instance.RecentPlays.First().PlayerContext["deeplink"]);
            // For a 20-second track the remaining time reads 00:1x while 10 to 19 seconds are
            // left, so this checks the display early in playback.
            Shows("TimeRemaining: 00:1");
        }

        [Fact]
        public void StreamingAnEpisodeOfAFeedNotCachedYetCachesItWithItsSubscription()
        {
            // Created through the subscription service instead of Seed, so no episodes are cached
            // before the tap.
            var subscription = new Subscription(Server.Feed("radio", 1, TestServer.Wave(20))) { NewestFirst = true };
            Selrolia.WindowsPhone.CommonComposition.Create().Resolve<ISubscriptionService>().CreateSubscription(subscription).Wait();
            Launch();
            Do("tap FeedDetailsCommand AudioSubscriptions/0");
            Shows("RemoteEpisodes: 1 item(s)");

            Do("tap PlayEpisodeCommand RemoteEpisodes/0");

            Eventually(() => player.PlayerState == PlayState.Playing);
            Assert.True(player.Track.Source.IsAbsoluteUri);
            // Playing a remote episode adds it to the cache, leaving exactly one cached episode.
            Assert.Equal("radio 1", CachedFeed(subscription).Episodes.Single().Title);
        }

        [Fact]
        public void NowPlayingControlsAndTheEndOfTheTrack()
        {
            var subscription = Downloaded(40);
            Do("tap PlayEpisodeCommand CachedEpisodes/0");
            Eventually(() => player.PlayerState == PlayState.Playing);

            // A paused background track is checked as Stopped, and the saved position must exist
            // before it is compared with the player's.
            Do("tap PauseCommand");
            Eventually(() => player.PlayerState == PlayState.Stopped);
            Eventually(() => Saved(subscription).PlaybackPosition > TimeSpan.Zero);
            Near(Saved(subscription).PlaybackPosition.TotalSeconds, player.Position);
            Do("tap ResumeCommand");
            Eventually(() => player.PlayerState == PlayState.Playing);
            var start = player.Position.TotalSeconds;

            Do("tap FastForwardCommand");
            // Fast forward moves about 10 seconds: waiting past start + 9.5 and then Near allows
            // up to start + 14.
            Eventually(() => player.Position.TotalSeconds > start + 9.5);
            Near(start + 10, player.Position);
            Do("tap RewindCommand");
            Eventually(() => player.Position.TotalSeconds < start + 4);
            Near(start, player.Position);
            Do("tap SkipForwardCommand");
            // Skip forward must pass start + 29; skip backward must then bring playback under
            // start + 26.
            Eventually(() => player.Position.TotalSeconds > start + 29);
            Do("tap SkipBackwardCommand");
            Eventually(() => player.Position.TotalSeconds < start + 26);
            Assert.Contains("ShowPause: True", Page);

            // Another 10 seconds plus a skip carry playback past the end of the 40-second track,
            // which clears the track and marks the episode played.
            Do("tap FastForwardCommand");
            Do("tap SkipForwardCommand");
            Eventually(() => player.Track == null);
            Eventually(() => Saved(subscription).Played);
        }

        [Fact]
        public void PlayingAgainStartsWhereItWasPaused()
        {
            var subscription = Downloaded(30);
            Do("tap PlayEpisodeCommand CachedEpisodes/0");
            Eventually(() => player.PlayerState == PlayState.Playing);
            // Fast forwarding before the pause puts the saved position beyond 9 seconds, clearly
            // away from the start.
            Do("tap FastForwardCommand");
            Do("tap PauseCommand");
            Eventually(() => Saved(subscription).PlaybackPosition > TimeSpan.FromSeconds(9));
            var paused = Saved(subscription).PlaybackPosition;
            // Closing the player drops its own position, so the resume below tests the saved
            // PlaybackPosition.
            player.Close();

            Do("back");
            Do("tap PlayEpisodeCommand CachedEpisodes/0");

            Eventually(() => player.PlayerState == PlayState.Playing && player.Position > TimeSpan.FromSeconds(1));
            Near(paused.TotalSeconds, player.Position);
        }

        [Fact]
        public void PlayAVideoEpisodeAndSwitchToAudioAndBack()
        {
            var subscription = Downloaded(30, "video/mp4");
            var video = VideoPlayer.Instance;

            Do("tap PlayEpisodeCommand CachedEpisodes/0");

            Assert.Contains("== /Views/NowPlayingVideo.xaml", Shows("Track: radio 1"));
            Eventually(() => video.PlayerState == PlayState.Playing);
            Assert.Contains("SwitchToAudioIsSupported: True", Page);
            Do("tap PauseCommand");
            Eventually(() => video.PlayerState == PlayState.Paused);
            Eventually(() => Saved(subscription).PlaybackPosition > TimeSpan.Zero);
            Do("tap PlayCommand");
            Eventually(() => video.PlayerState == PlayState.Playing);
            var position = video.Position;

            // Switching to audio hands the current position to the background player; switching
            // back does the same in reverse, each checked with Near.
            Do("tap SwitchToAudioCommand");
            Shows("== /Views/NowPlaying.xaml");
            Eventually(() => player.PlayerState == PlayState.Playing);
            Near(position.TotalSeconds, player.Position);
            Assert.Contains("SwitchToVideoCommand", Page);

            position = player.Position;
            Do("tap SwitchToVideoCommand");
            Shows("== /Views/NowPlayingVideo.xaml");
            Eventually(() => video.PlayerState == PlayState.Playing);
            Near(position.TotalSeconds, video.Position);

            Do("tap SkipForwardCommand");
            Eventually(() => video.Track == null);
            Eventually(() => Saved(subscription).Played);
        }

        [Fact]
        public void DeepLinksPlayTheNewestOrTheMostRecentlyPlayedEpisode()
        {
            var subscription = Seed(Server.Feed("radio", 2, TestServer.Wave(20)), 2);
            var id = subscription.Guid.ToString("N");
            var feedCache = Selrolia.WindowsPhone.CommonComposition.Create().Resolve<IFeedCache>();
            var feed = feedCache.GetFeedDetails(subscription.Guid).Result;
            // With "radio 2" marked played through the feed cache, "radio 1" is the unplayed
            // episode the "new" deep link is expected to start.
            feed.Episodes.First(e => e.Title == "radio 2").Played = true;
            feedCache.UpdateFeedStatus(feed).Wait();

            Launch("/Views/NowPlaying.xaml?subscriptionId=" + id + "&deeplink=new");
            Eventually(() => player.Track != null && player.Track.Title == "radio 1");
            Assert.Contains("== /Views/NowPlaying.xaml", Page);
            Eventually(() => CachedFeed(subscription).Episodes.Single(e => e.Title == "radio 1").LastPlayed != DateTimeOffset.MinValue);
            // Closing the player makes the "recent" launch below start playback itself rather than
            // find it already running.
            player.Close();

            // "recent" resumes radio 1, played by the first launch, and goes through
            // SubscriptionList to the NowPlaying page.
            Launch("/Views/SubscriptionList.xaml?deeplink=recent&subscriptionId=" + id + "&mediatype=audio");
            Shows("(NowPlaying)");
            Eventually(() => player.PlayerState == PlayState.Playing && player.Track.Title == "radio 1");

            var video = Seed(Server.Feed("tv", 2, TestServer.Wave(20), "video/mp4"), 2);
            // No tv episode has been played, so "new" with mediatype video starts tv 2 on the
            // video page.
            Launch("/Views/SubscriptionList.xaml?deeplink=new&subscriptionId=" + video.Guid.ToString("N") + "&mediatype=video");
            Shows("(NowPlayingVideo)");
            Eventually(() => VideoPlayer.Instance.PlayerState == PlayState.Playing && VideoPlayer.Instance.Track.Title == "tv 2");
        }
    
        [Fact]
        public void VideoPausesWhileObscuredAndResumesAfterDeactivationAndTombstoning()
        {
            Downloaded(30, "video/mp4");
            var video = VideoPlayer.Instance;
            Do("tap PlayEpisodeCommand CachedEpisodes/0");
            Eventually(() => video.PlayerState == PlayState.Playing);

            // Obscuring pauses the video and unobscuring resumes it; deactivation then pauses
            // again and activation resumes near the same position.
            Do("obscure");
            Eventually(() => video.PlayerState == PlayState.Paused);
            Do("unobscure");
            Eventually(() => video.PlayerState == PlayState.Playing);

            Do("deactivate");
            Eventually(() => video.PlayerState == PlayState.Paused);
            var position = video.Position;
            Do("activate");
            Eventually(() => video.PlayerState == PlayState.Playing);
            Near(position.TotalSeconds, video.Position);

            Do("deactivate");
            position = video.Position;
            // A tombstoned activation rebuilds the page, so reaching NowPlayingVideo with the same
            // track and position shows the state was restored.
            Do("activate tombstoned");
            Assert.Contains("== /Views/NowPlayingVideo.xaml", Shows("Track: radio 1"));
            Eventually(() => video.PlayerState == PlayState.Playing);
            Near(position.TotalSeconds, video.Position);

            Do("quit");
            Eventually(() => video.PlayerState == PlayState.Paused);
        }
    }
}
