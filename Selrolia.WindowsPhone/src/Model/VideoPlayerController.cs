/*
 * Connects application messages to the shared VideoPlayer. A PlayEpisode message for video
 * resolves the episode, builds a VideoTrack, starts playback and posts EpisodePlaying once the
 * player reaches Playing. Shutdown saves the track and position into the message's state
 * dictionary and closes the player; Startup reads them back and resumes. Obscured, Unobscured and
 * Activated pause and resume through shouldPlayWhenRestored. Whenever playback stops, pauses or
 * ends, the episode's position is written to the feed cache, and a track that played to the end is
 * cleared.
 */
using System;
using Selrolia.WindowsPhone.Messages;
using Microsoft.Phone.BackgroundAudio;
using Selrolia.WindowsPhone.Views;
using System.Threading.Tasks;


namespace Selrolia.WindowsPhone.Model
{
    public class VideoPlayerController
    {
        private readonly IMessenger messenger;
        private readonly INavigationService navigationService;
        private readonly IFeedCache feedCache;
        private readonly VideoPlayer videoPlayer = VideoPlayer.Instance;

        /// <summary>
        /// Keys in the shutdown and startup state dictionary; the first one holds the whole
        /// VideoTrack object, not an id.
        /// </summary>
        private const string SavedVideoTrack = "ActiveVideoEpisodeId";
        private const string SavedVideoPosition = "ActiveVideoPosition";

        /// <summary>
        /// Set when playback is paused for obscuring or at shutdown, and cleared after Unobscured
        /// or Activated resumes playback.
        /// </summary>
        private bool shouldPlayWhenRestored;

        public VideoPlayerController(IMessenger messenger, INavigationService navigationService, IFeedCache feedCache)
        {
            this.messenger = messenger;
            this.navigationService = navigationService;
            this.feedCache = feedCache;

            this.messenger.Subscribe<PlayEpisode>(OnPlayEpisode);

            this.messenger.Subscribe<ApplicationObscured>(OnApplicationObscured);
            this.messenger.Subscribe<ApplicationUnobscured>(OnApplicationUnobscured);

            this.messenger.Subscribe<ApplicationShutdown>(OnApplicationShutdown);
            this.messenger.Subscribe<ApplicationStartup>(OnApplicationStartup);
            this.messenger.Subscribe<ApplicationActivated>(OnApplicationActivated);

            videoPlayer.PlayStateChanged += videoPlayer_PlayStateChanged;

        }

        /// <summary>
        /// The position is read before the track is reassigned; if the element is closed, this
        /// comes from the player's saved field.
        /// </summary>
        private void OnApplicationActivated(ApplicationActivated message)
        {
            if (shouldPlayWhenRestored && videoPlayer.Track != null)
            {
                // When restoring from tombstone, the MediaElement needs to be recreated.
                // This will restore the track, but will no restore the position.
                var position = videoPlayer.Position;
                videoPlayer.Track = videoPlayer.Track;

                // Restore the position.
                videoPlayer.Position = position;

                videoPlayer.Play();

                shouldPlayWhenRestored = false;
            }
        }

        /// <summary>
        /// Shutdown always writes both keys together, so the position key is read without a check
        /// once the track key exists; both are removed so the state is restored only once.
        /// </summary>
        private void OnApplicationStartup(ApplicationStartup message)
        {
            object value;
            if (message.State.TryGetValue(SavedVideoTrack, out value))
            {
                message.State.Remove(SavedVideoTrack);

                var playbackPosition = (TimeSpan)message.State[SavedVideoPosition];
                message.State.Remove(SavedVideoPosition);
                var track = (VideoTrack)value;
                // Position is set before Track so that the saved value is in the player's field
                // when MediaOpened or Attach applies it.
                videoPlayer.Position = playbackPosition;
                videoPlayer.Track = track;
                videoPlayer.Volume = 1.0;
                videoPlayer.Play();
            }
        }

        /// <summary>
        /// The position is saved before Pause and Close; Pause copies the element position into the
        /// player's field, and Close releases the source stream.
        /// </summary>
        private void OnApplicationShutdown(ApplicationShutdown message)
        {
            if (videoPlayer.Track != null)
            {
                message.State[SavedVideoPosition] = videoPlayer.Position;
                message.State[SavedVideoTrack] = videoPlayer.Track;

                shouldPlayWhenRestored = true;

                if (videoPlayer.PlayerState != PlayState.Paused)
                {
                    // paused
                    videoPlayer.Pause();
                }

                // the handle to the native player can be destroyed
                videoPlayer.Close();
            }
        }

        /// <summary>
        /// Progress is written only when the position is non-zero or the track ended, so a pause at
        /// zero writes nothing.
        /// </summary>
        private async void videoPlayer_PlayStateChanged(object sender, EventArgs e)
        {
            var state = videoPlayer.PlayerState;
            var track = videoPlayer.Track;

            if (state == PlayState.TrackEnded ||
                state == PlayState.Stopped ||
                state == PlayState.Paused)
            {
                if (track != null && (videoPlayer.Position != TimeSpan.Zero || state == PlayState.TrackEnded))
                {
                    var trackData = new TrackData(track.Tag);
                    if (trackData.IsEpisode)
                    {
                        var episodeId = trackData.EpisodeId;
                        // A finished track saves its full Duration as the position, for example
                        // 42:00 for a 42-minute episode, rather than the element's reported
                        // position.
                        var position = state == PlayState.TrackEnded ? track.Duration : videoPlayer.Position;

                        await feedCache.UpdateEpisodePosition(trackData.FeedId, episodeId, track.Duration, position);
                    }
                }

                // Only set the track to null if we played the whole thing, otherwise
                // We'll end up in the now playing screen with a blank area instead of the frame.
                if (state == PlayState.TrackEnded)
                {
                    videoPlayer.Track = null;
                }
            }
        }

        private void OnApplicationUnobscured(ApplicationUnobscured message)
        {
            if (shouldPlayWhenRestored && videoPlayer.Track != null)
            {
                videoPlayer.Play();

                shouldPlayWhenRestored = false;
            }
        }

        /// <summary>
        /// Only playback that was running or buffering is marked for resuming, so a paused player
        /// stays paused when the app returns.
        /// </summary>
        private void OnApplicationObscured(ApplicationObscured message)
        {
            if (videoPlayer.PlayerState == PlayState.Playing ||
                videoPlayer.PlayerState == PlayState.BufferingStarted)
            {
                shouldPlayWhenRestored = true;
                videoPlayer.Pause();
            }
        }

        /// <summary>
        /// Only video requests are handled; a message without an episode is resolved from the cache
        /// by its ids and ignored if none is found.
        /// </summary>
        private async void OnPlayEpisode(PlayEpisode message)
        {
            if (message.PlayAsMediaType == MediaType.Video)
            {
                var episode = message.Episode;
                var feed = message.Feed;
                if (episode == null)
                {
                    episode = await feedCache.GetEpisode(message.TrackData.FeedId, message.TrackData.EpisodeId);
                    if (episode == null)
                    {
                        return;
                    }
                    feed = episode.Feed;
                }
                PlayEpisode(episode, feed, message.PlaybackPosition, message.Navigate);
            }
        }

        /// <summary>
        /// Posts QueryTrackData and reads its TrackData after Post returns; if that episode is
        /// already playing as video, it only navigates.
        /// </summary>
        private async void PlayEpisode(Episode episode, Feed feed, TimeSpan playbackPosition, bool navigate)
        {
            var queryTrack = new QueryTrackData();
            messenger.Post(queryTrack);

            if (queryTrack.TrackData != null &&
                queryTrack.TrackData.IsEpisode &&
                queryTrack.TrackData.EpisodeId == episode.Id &&
                queryTrack.PlayingAsMediaType == MediaType.Video)
            {
                // Nothing to do, we're already playing.
                if (navigate)
                {
                    navigationService.Navigate(ViewUris.NowPlaying());
                }
                return;
            }
            else
            {
                // Start caching the episode.
                if (episode.DownloadReason == DownloadReason.None)
                {
                    // An episode not yet marked for download is passed to CacheStreamingEpisode,
                    // and the returned episode replaces it for building the track.
                    episode = await feedCache.CacheStreamingEpisode(episode);
                }
            }

            // Create a video track.
            VideoTrack track = await CreateVideoTrack(episode);

            // Assign the track, and start playing!
            videoPlayer.Track = track;
            if (navigate)
            {
                navigationService.Navigate(ViewUris.NowPlayingVideo());
            }
            // Position is set after Track so the new source's MediaOpened seeks to it; Play either
            // starts the element or records a pending play.
            videoPlayer.Position = playbackPosition;
            videoPlayer.Volume = 1.0;
            videoPlayer.Play();

            try
            {
                // A canceled task, from the track being replaced, or a player error both land in
                // the catch, so EpisodePlaying is posted only once playback really reaches
                // Playing.
                await GetVideoTrackStartedAsync();
            }
            catch (Exception)
            {
                // Just drop the error.
                return;
            }

            messenger.Post(new EpisodePlaying(episode, MediaType.Video));
        }

        /// <summary>
        /// Builds the track source from the download path when the episode is fully downloaded,
        /// otherwise from its online URI.
        /// </summary>
        private async Task<VideoTrack> CreateVideoTrack(Episode episode)
        {
            var feed = episode.Feed;
            var imageUri = feed.ImageUri;
            if (imageUri != null && imageUri.IsAbsoluteUri && imageUri.Scheme == "isostore")
            {
                // An isostore image URI becomes relative, for example isostore:/images/feed.png
                // becomes images/feed.png.
                imageUri = new Uri(imageUri.AbsolutePath.TrimStart('/'), UriKind.Relative);
            }
            var artUri = imageUri;
            if (artUri == null)
            {
                artUri = new Uri("Assets/DefaultAlbumArt.png", UriKind.RelativeOrAbsolute);
            }

            var source = episode.Uri;
            if (episode.DownloadStatus == DownloadStatus.Completed)
            {
                if (episode.FileExtension == null)
                {
                    await feedCache.MigrateExtensionlessEpisode(episode);
                }
                // This relative path makes VideoPlayer.SetSource open the file from isolated
                // storage; extensionless downloads are migrated first.
                source = new Uri(feedCache.GetEpisodeDownloadPath(episode), UriKind.Relative);
            }

            var trackData = TrackData.FromEpisode(episode);

            // Create the track object
            return new VideoTrack(
                source,
                episode.Title,
                feed.Author,
                feed.Title,
                artUri,
                trackData.ToString());
        }

        /// <summary>
        /// Completes with the track on Playing, faults with the player's Error on Error, and is
        /// canceled if the track changes; the handler unsubscribes itself each time, so the task
        /// completes only once.
        /// </summary>
        private Task<VideoTrack> GetVideoTrackStartedAsync()
        {
            var completionSource = new TaskCompletionSource<VideoTrack>();
            var track = videoPlayer.Track;
            EventHandler playStateChanges = null;
            playStateChanges = (s, e) =>
            {
                if (videoPlayer.Track != track)
                {
                    videoPlayer.PlayStateChanged -= playStateChanges;
                    completionSource.SetCanceled();
                    return;
                }
                if (videoPlayer.PlayerState == PlayState.Playing)
                {
                    videoPlayer.PlayStateChanged -= playStateChanges;
                    completionSource.SetResult(videoPlayer.Track);
                }
                if (videoPlayer.PlayerState == PlayState.Error)
                {
                    videoPlayer.PlayStateChanged -= playStateChanges;
                    completionSource.SetException(videoPlayer.Error);
                }
            };
            videoPlayer.PlayStateChanged += playStateChanges;

            return completionSource.Task;
        }
    }
}
