/*
 * Drives the phone's background audio player from app messages. A PlayFeed request resolves a feed
 * to one episode and reposts it as a PlayEpisode request. A PlayEpisode request saves the position
 * of any episode already loaded, caches a streamed episode, builds an AudioTrack and starts
 * playback. Each track carries its episode identity as a serialized TrackData tag, which state
 * changes and QueryTrackData requests read back. When the player stops, pauses or ends an episode
 * track, that episode's feed is reloaded from the cache, and the blockPlayEpisode flag drops new
 * play requests while a switch is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Messages;
using Microsoft.Phone.BackgroundAudio;
using System.Windows.Navigation;
using Selrolia.WindowsPhone.Extensions;
using Microsoft.Phone.Shell;
using Selrolia.WindowsPhone.Views;

namespace Selrolia.WindowsPhone.Model
{
    public class BackgroundAudioPlayerController
    {
        private readonly BackgroundAudioPlayer audioPlayer;
        private readonly IMessenger messenger;
        private readonly INavigationService navigationService;
        private readonly IFeedCache feedCache;
        private readonly ISubscriptionService subscriptionService;
        /// <summary>
        /// Set while PlayEpisode is switching tracks, so requests arriving in that window are
        /// dropped rather than queued; the finally block in PlayEpisode clears it again.
        /// </summary>
        private bool blockPlayEpisode = false;
        /// <summary>
        /// Created once in the constructor with the same messenger, and handed out through the
        /// UriMapper property.
        /// </summary>
        private readonly UriMapperBase uriMapper;

        public BackgroundAudioPlayerController(BackgroundAudioPlayer audioPlayer, IMessenger messenger, INavigationService navigationService, IFeedCache feedCache, ISubscriptionService subscriptionService)
        {
            this.audioPlayer = audioPlayer;
            this.messenger = messenger;
            this.navigationService = navigationService;
            this.feedCache = feedCache;
            this.subscriptionService = subscriptionService;

            uriMapper = new BackgroundAudioUriMapper(messenger);

            audioPlayer.PlayStateChanged += audioPlayer_PlayStateChanged;
            // OnPlayFeed depends on this PlayEpisode subscription, because it finishes its work by
            // posting a PlayEpisode message back through the messenger.
            this.messenger.Subscribe<PlayEpisode>(OnPlayEpisode);
            this.messenger.Subscribe<PlayFeed>(OnPlayFeed);
            messenger.Subscribe<QueryTrackData>(OnQueryTrackData);
        }

        /// <summary>
        /// Fills in the request only when a track is loaded. With no track, or if reading the
        /// player throws, the message is left unchanged.
        /// </summary>
        private void OnQueryTrackData(QueryTrackData message)
        {
            try
            {
                var track = audioPlayer.Track;
                if (track != null)
                {
                    message.PlayingAsMediaType = MediaType.Audio;
                    message.TrackData = new TrackData(track.Tag);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Reloads the cached feed of the current episode once playback stops, pauses or ends.
        /// Tracks whose tag is not an episode, and episodes with no feed id, are ignored.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private async void audioPlayer_PlayStateChanged(object sender, EventArgs e)
        {
            TrackData currentTrackData;

            if (PlayerStateChangeTriggersPositionUpdate(audioPlayer) && TryGetEpisodeTrackData(out currentTrackData))
            {
                if (currentTrackData.FeedId != null)
                {
                    await feedCache.ReloadFeeds(currentTrackData.FeedId.Value);
                }
            }
        }

        /// <summary>
        /// Decodes the current track's Tag and succeeds only for episode tracks. Otherwise
        /// outTrackData is set to null, which PlayEpisode tests after a false result.
        /// </summary>
        private bool TryGetEpisodeTrackData(out TrackData outTrackData)
        {
            AudioTrack track;
            if (audioPlayer.TryGetTrack(out track) && track != null)
            {
                var trackData = new TrackData(track.Tag);
                if (trackData.IsEpisode)
                {
                    outTrackData = trackData;
                    return true;
                }
            }

            outTrackData = null;
            return false;
        }

        /// <summary>
        /// True only when a track is loaded, the state can be read, and the player is in
        /// TrackEnded, Stopped or Paused. Playing, buffering and every other state return false.
        /// </summary>
        private bool PlayerStateChangeTriggersPositionUpdate(BackgroundAudioPlayer audioPlayer)
        {
            AudioTrack track;
            PlayState playState = default(PlayState);

            return audioPlayer.TryGetTrack(out track) &&
                   track != null &&
                   audioPlayer.TryGetPlayerState(out playState) &&
                   (audioPlayer.PlayerState == PlayState.TrackEnded ||
                    audioPlayer.PlayerState == PlayState.Stopped ||
                    audioPlayer.PlayerState == PlayState.Paused);
        }

        /// <summary>
        /// Non-audio requests close the background player. A request carrying only TrackData looks
        /// the episode up in the cache and takes the feed from it; if the episode is not in the
        /// cache, the request is dropped without any message.
        /// </summary>
        private async void OnPlayEpisode(PlayEpisode playEpisode)
        {
            if (playEpisode.PlayAsMediaType != MediaType.Audio)
            {
                audioPlayer.Close();
                return;
            }
            var episode = playEpisode.Episode;
            var feed = playEpisode.Feed;
            if (episode == null)
            {
                episode = await feedCache.GetEpisode(playEpisode.TrackData.FeedId, playEpisode.TrackData.EpisodeId);
                if (episode == null)
                {
                    return;
                }

                feed = episode.Feed;
            }

            await PlayEpisode(episode, feed, playEpisode.PlaybackPosition, playEpisode.Navigate);
        }

        /// <summary>
        /// Reselecting the episode already loaded only navigates. Otherwise the old track's
        /// position save and the wait for Playing run together, and EpisodePlaying is posted only
        /// after both finish; an error state or a failed save is swallowed and skips that message.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private async Task PlayEpisode(Episode episode, Feed feed, TimeSpan playbackPosition, bool navigate)
        {
            if (blockPlayEpisode)
            {
                return;
            }

            try
            {
                // Strategy: If there's already an episode loaded for playback, save its position before
                // loading a new one.

                TrackData currentTrackData = null;
                // Matching uses the episode id alone, so a request for the loaded episode never
                // restarts it or resets its position.
                if (TryGetEpisodeTrackData(out currentTrackData) && currentTrackData.EpisodeId == episode.Id)
                {
                    if (navigate)
                    {
                        navigationService.Navigate(ViewUris.NowPlaying());
                    }
                    return;
                }
                blockPlayEpisode = true;

                var tasks = new List<Task>();
                // currentTrackData is non-null only when an episode track is loaded, so music or
                // an empty player skips the position save.
                if (currentTrackData != null)
                {
                    // This must run before TrySetTrack(null) below, because
                    // UpdateCurrentTrackPosition reads the position and duration from the track
                    // still loaded.
                    tasks.Add(UpdateCurrentTrackPosition(currentTrackData));
                }
                
                // blank out the currently playing track so we don't interfere by trying to play it while
                // while we're switching out.
                audioPlayer.TrySetTrack(null);
                if (navigate)
                {
                    navigationService.Navigate(ViewUris.NowPlaying());
                }

                // If it's not being downloaded, it's a stream, so we want to cache it now.
                if (episode.DownloadReason == DownloadReason.None)
                {
                    // Possibly throws if cancel is clicked on file system full dialog.
                    episode = await feedCache.CacheStreamingEpisode(episode);
                }

                var track = await CreateAudioTrack(episode);
                audioPlayer.TrySetTrack(track);
                // A position of zero or less leaves the player at its default start, and volume is
                // set to full for every new episode.
                await TaskEx.Run(() => {
                    if (playbackPosition > TimeSpan.Zero)
                    {
                        audioPlayer.Position = playbackPosition;
                    }
                    audioPlayer.Volume = 1;
                    audioPlayer.Play();
                });


                try
                {
                    // Although this wait is attached after Play was issued, WaitForPlayerState
                    // checks the current state at once, so a player already Playing resolves
                    // immediately.
                    tasks.Add(WaitForPlayerState(PlayState.Playing));
                    await TaskEx.WhenAll(tasks);

                    messenger.Post(new EpisodePlaying(episode, MediaType.Audio));
                }
                catch (Exception)
                {

                }
            }
            finally
            {
                blockPlayEpisode = false;
            }
        }

        /// <summary>
        /// Isolated-storage or relative artwork becomes a relative uri with no leading slash:
        /// isostore:/images/a.png gives images/a.png, and /art.jpg gives art.jpg. Http artwork
        /// passes through, and a missing image falls back to the bundled default. Completed
        /// downloads play from their local path instead of episode.Uri, after
        /// MigrateExtensionlessEpisode handles files without an extension.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private async Task<AudioTrack> CreateAudioTrack(Episode episode)
        {
            var feed = episode.Feed;

            var artUri = feed.ImageUri != null && (!feed.ImageUri.IsAbsoluteUri || feed.ImageUri.Scheme == "isostore")
                ? new Uri((feed.ImageUri.IsAbsoluteUri ? feed.ImageUri.AbsolutePath : feed.ImageUri.OriginalString).TrimStart('/'), UriKind.Relative) 
                : feed.ImageUri;

            if (artUri == null)
            {
                artUri = new Uri("Assets/DefaultAlbumArt.png", UriKind.Relative);
            }

            var uri = episode.Uri;
            if (episode.DownloadStatus == DownloadStatus.Complete)
            {
                if (episode.FileExtension == null)
                {
                    await feedCache.MigrateExtensionlessEpisode(episode);
                }

                uri = new Uri(feedCache.GetEpisodeDownloadPath(episode), UriKind.Relative);
            }

            // The tag string is what TryGetEpisodeTrackData and OnQueryTrackData later parse with
            // new TrackData(tag).
            var trackData = TrackData.FromEpisode(episode);
            return new AudioTrack(
                uri,
                episode.Title,
                feed.Author,
                feed.Title,
                artUri,
                trackData.ToString(),
                EnabledPlayerControls.All
            );
        }

        /// <summary>
        /// Saves the loaded track's position against the episode named by currentTrackData. If no
        /// track or position can be read, or the position is zero, it returns an already completed
        /// task, so the caller's WhenAll still proceeds.
        /// </summary>
        private Task UpdateCurrentTrackPosition(TrackData currentTrackData)
        {
            TimeSpan currentTrackPosition = default(TimeSpan);
            AudioTrack currentTrack;

            if (audioPlayer.TryGetTrack(out currentTrack) &&
                currentTrack != null &&
                audioPlayer.TryGetPosition(out currentTrackPosition) &&
                currentTrackPosition != TimeSpan.Zero)
            {
                return feedCache.UpdateEpisodePosition(currentTrackData.FeedId, currentTrackData.EpisodeId,
                                                       currentTrack.Duration,
                                                       currentTrackPosition);
            }

            return TaskEx.FromResult<object>(null);
        }

        /// <summary>
        /// Picks the newest or the most recently played episode and reposts it as a PlayEpisode
        /// request without navigation, which OnPlayEpisode handles. An unknown feed, or a feed with
        /// no such episode, goes back or home to the subscription list.
        /// </summary>
        private async void OnPlayFeed(PlayFeed playFeed)
        {
            // When the user clicks on the subscription art, we do subscription -> episode by functional requirements. I don't like this,
            //  so I've moved the episode calculation into a more symmetrical messaging system.
            Guid subscriptionId = playFeed.SubscriptionId;
            Feed feed = await feedCache.GetFeedDetails(subscriptionId);

            if (feed == null)
            {
                navigationService.GoBackOrGoHome(ViewUris.SubscriptionList);
                return;
            }

            Episode episode = playFeed.EpisodeSelection == EpisodeSelection.Newest ? feed.NewestEpisode : feed.MostRecentlyPlayedEpisode;
            if (episode != null)
            {
                messenger.Post(new PlayEpisode(episode: episode, feed: episode.Feed, navigate: false));
            }
            else
            {
                navigationService.GoBackOrGoHome(ViewUris.SubscriptionList);
            }
        }

        public System.Windows.Navigation.UriMapperBase UriMapper
        {
            get
            {
                return uriMapper;
            }
        }

        /// <summary>
        /// Completes with the loaded track when the player reaches expectedPlayState, or faults
        /// with audioPlayer.Error on the Error state. Any other state leaves the task pending, with
        /// no timeout.
        /// </summary>
        private Task<AudioTrack> WaitForPlayerState(PlayState expectedPlayState)
        {
            var completionSource = new TaskCompletionSource<AudioTrack>();
            EventHandler playStateChanges = null;
            playStateChanges = (s, e) =>
            {
                if (audioPlayer.PlayerState == expectedPlayState)
                {
                    // Detaching before SetResult stops a later state change from calling SetResult
                    // again on a source that is already complete.
                    audioPlayer.PlayStateChanged -= playStateChanges;
                    completionSource.SetResult(audioPlayer.Track);
                }
                else if (audioPlayer.PlayerState == PlayState.Error)
                {
                    audioPlayer.PlayStateChanged -= playStateChanges;
                    completionSource.SetException(audioPlayer.Error);
                }
            };
            audioPlayer.PlayStateChanged += playStateChanges;
            // The player may have reached the state before the handler was attached.
            playStateChanges(audioPlayer, EventArgs.Empty);

            return completionSource.Task;
        }
    }
}
