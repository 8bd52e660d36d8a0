/*
 * Runs as a Windows Phone background audio agent that starts playback when a track is ready and,
 * on later playback state changes of an episode track, saves its duration and position to the feed
 * cache, refreshes live tiles from the current subscriptions and re-sets the track's tag so
 * listeners get a change notice. The constructor fills static services once per process from a
 * composition container, and the handlers depend on them. The playback and user-action handlers
 * end with NotifyComplete, and OnError ends with Abort when the error is fatal, so the system
 * stops waiting on the agent.
 */
using System;
using System.Windows;
using Microsoft.Phone.BackgroundAudio;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Model.Tiles;
using System.Diagnostics;

namespace Selrolia.WindowsPhone.AudioAgent
{
    public class AudioPlayer : AudioPlayerAgent
    {
        /// <summary>
        /// Marks that the static services and the exception hook are already set up; volatile so a
        /// write from one thread is seen by others.
        /// </summary>
        private static volatile bool _classInitialized;
        private static IFeedCache feedCache;
        private static ISubscriptionService subscriptionService;
        private static LiveTileController liveTileController;

        /// <summary>
        /// Every new agent instance passes through here, but only the first in the process builds
        /// the container; later instances reuse the static services.
        /// </summary>
        public AudioPlayer()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                // The UnhandledException hook is posted to the UI dispatcher instead of being
                // attached inline.
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    Application.Current.UnhandledException += AudioPlayer_UnhandledException;
                });
                var container = CommonComposition.Create();
                feedCache = container.Resolve<IFeedCache>();
                subscriptionService = container.Resolve<ISubscriptionService>();
                liveTileController = container.Resolve<LiveTileController>();
            }
        }

        /// <summary>
        /// Only breaks into an attached debugger; the exception is not marked handled, so without a
        /// debugger this does nothing.
        /// </summary>
        private void AudioPlayer_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        /// <summary>
        /// Called when the PlayState changes.
        /// </summary>
        protected override async void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            // States not listed here do no work and go straight to NotifyComplete.
            switch (playState)
            {
                case PlayState.TrackReady:
                    player.Play();
                    break;
                case PlayState.Stopped:
                case PlayState.Paused:
                case PlayState.Playing:
                case PlayState.TrackEnded:
                case PlayState.Shutdown:
                    if (track != null)
                    {
                        try
                        {
                            // The track's Tag is parsed into TrackData, and only tracks it marks
                            // as episodes have their progress saved.
                            var trackData = new TrackData(track.Tag);
                            if (trackData.IsEpisode)
                            {
                                var episodeDuration = track.Duration;
                                // Can be null when the player cannot report a position; the null
                                // is passed on to the cache as is.
                                var episodePosition = GetPlaybackPosition(player, playState, track);
                                // Because the method awaits this save and the subscription fetch,
                                // NotifyComplete runs only after both finish or throw.
                                await feedCache.UpdateEpisodePosition(trackData.FeedId, trackData.EpisodeId, episodeDuration, episodePosition);

                                // Live tiles are rebuilt from the full subscription list after the
                                // position is stored.
                                var subscriptions = await subscriptionService.GetSubscriptions();
                                liveTileController.UpdateLiveTiles(subscriptions);

                                //Empty change to update the current playing status to all the listeners (through PropertyChanged)
                                track.BeginEdit();
                                track.Tag = track.Tag;
                                track.EndEdit();
                            }
                        }
                        catch
                        {
                            // avoid potential exceptions in saving the position: the system waits for NotifyComplete.
                        }
                    }

                    // Runs whether or not the save above succeeded.
                    if (playState == PlayState.TrackEnded)
                    {
                        // Track has ended, so remove it.
                        player.Track = null;
                    }
                    break;
            }
            // Tell the system to stop waiting for playback.
            NotifyComplete();
        }

        /// <summary>
        /// A track that ended reports its full duration, so a 45-minute episode that plays out
        /// stores 45:00; in other states the player is asked, and null comes back when
        /// TryGetPosition fails.
        /// </summary>
        private TimeSpan? GetPlaybackPosition(BackgroundAudioPlayer player, PlayState playState, AudioTrack track)
        {
            if (playState == PlayState.TrackEnded)
                return track.Duration;

            TimeSpan position = TimeSpan.Zero;
            if (!player.TryGetPosition(out position))
                return null;

            return position;
        }

        /// <summary>
        /// Each action runs only when it makes sense: Play when not already playing, the rest when
        /// a track is loaded; any exception is caught so NotifyComplete still runs.
        /// </summary>
        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            try
            {
                switch (action)
                {
                    case UserAction.Play:
                        if (player.PlayerState != PlayState.Playing)
                            player.Play();
                        break;
                    case UserAction.Stop:
                        if (player.Track != null)
                            player.Stop();
                        break;
                    case UserAction.Pause:
                        if (player.Track != null)
                            player.Pause();
                        break;
                    case UserAction.FastForward:
                        if (player.Track != null)
                            player.FastForward();
                        break;
                    case UserAction.Rewind:
                        if (player.Track != null)
                            player.Rewind();
                        break;
                    case UserAction.Seek:
                        if (player.Track != null)
                            player.Position = (TimeSpan)param;
                        break;
                    case UserAction.SkipNext:
                        // When no track is returned, the current track stays loaded.
                        var nextTrack = GetNextTrack();
                        if (nextTrack != null)
                            player.Track = nextTrack;
                        break;
                    case UserAction.SkipPrevious:
                        var previousTrack = GetPreviousTrack();
                        if (previousTrack != null)
                            player.Track = previousTrack;
                        break;
                }
            }
            catch
            {
                // avoid potential exceptions in processing user action.
            }
            // Tell the system to stop waiting for action.
            NotifyComplete();
        }

        private AudioTrack GetNextTrack()
        {
            return null;
        }

        private AudioTrack GetPreviousTrack()
        {
            return null;
        }

        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            // A fatal error ends the agent with Abort instead of NotifyComplete.
            if (isFatal)
            {
                Abort(); // Abort nearly always leads to process termination.
            }
            else
            {
                NotifyComplete(); // Keep the background audio process running.
            }
        }

        protected override void OnCancel()
        {
        }
    }
}
