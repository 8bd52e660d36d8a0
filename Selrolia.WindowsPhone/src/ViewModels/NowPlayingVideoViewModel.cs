/*
 * Drives a video now-playing page. It wraps a VideoPlayer, exposes transport commands, formatted
 * time text and a progress value for a slider, and shows or hides the on-screen controls. Each
 * player state change goes through OnPlayStateChanged, which sets IsOpening, the controls'
 * visibility and the polling rate of the progress timer, and re-raises the commands' can-execute
 * state. A DispatcherTimer polls UpdateProgress, which copies the player's position into the text
 * and the progress field. Writing Progress from the view seeks the player instead. A second timer
 * hides the controls three seconds after they appear while playing, and skips, seeks and fill
 * toggles restart that countdown.
 */
using System;
using System.Windows.Input;
using System.Windows.Navigation;
using BugSense;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using Selrolia.WindowsPhone.Views;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class NowPlayingVideoViewModel : ViewModelBase, IDisposable
    {
        private const string TimeSpanFormatString = "mm\\:ss";

        /// <summary>
        /// Progress is polled every quarter second during normal play and every 50 ms while
        /// fast-forwarding or rewinding.
        /// </summary>
        private readonly TimeSpan PlayProgressUpdateInterval = TimeSpan.FromSeconds(.25);
        private readonly TimeSpan ScrubProgressUpdateInterval = TimeSpan.FromMilliseconds(50);

        private readonly IMessenger messenger;
        private readonly VideoPlayer videoPlayer;
        /// <summary>
        /// Progress polling timer. UpdateProgressInterval swaps its interval, and Dispose stops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Auto-hide timer for the controls. OnAutoHideControls stops it on its first tick, so it
        /// works as a one-shot countdown.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer hideControlsTimer;

        /// <summary>
        /// Set on the first Playing state and never cleared in this class, so later buffering is
        /// reported as Buffering and the initial load is not.
        /// </summary>
        private bool hasStartedPlaying;
        private bool isScrubbing;
        /// <summary>
        /// Re-entrancy guard. While it is set, CanUpdateProgress is false and nested UpdateProgress
        /// calls return at once.
        /// </summary>
        private bool isUpdatingProgress;

        private readonly DelegateCommand rewindCommand;
        private readonly DelegateCommand resumeCommand;
        private readonly DelegateCommand playCommand;
        private readonly DelegateCommand toggleControlsCommand;
        private readonly DelegateCommand skipForwardCommand;
        private readonly DelegateCommand skipBackwardCommand;

        private double progress;
        private NowPlayingState state;
        private DelegateCommand fastForwardCommand;
        private DelegateCommand pauseCommand;
        private bool controlsVisible = false;
        private bool fillVideo = false;

        private DelegateCommand toggleFillCommand;
        private DelegateCommand switchToAudioCommand;
        
        /// <summary>
        /// Creates the now playing view model.
        /// </summary>
        public NowPlayingVideoViewModel(VideoPlayer videoPlayer, IMessenger messenger, INavigationService navigationService, IBackgroundAudioPlayerFacade backgroundAudioPlayer)
            : base(navigationService)
        {
            // Read once at construction and not updated afterwards.
            SwitchToAudioIsSupported = backgroundAudioPlayer.SupportsVideo;

            hideControlsTimer = new System.Windows.Threading.DispatcherTimer();
            hideControlsTimer.Interval = TimeSpan.FromSeconds(3);
            hideControlsTimer.Tick += new EventHandler(OnAutoHideControls);

            this.videoPlayer = videoPlayer;
            this.videoPlayer.PlayStateChanged += OnPlayStateChanged;
            this.messenger = messenger;

            // Created here, before the initial OnPlayStateChanged call below, because that call
            // may restart it through UpdateProgressInterval.
            timer = new System.Windows.Threading.DispatcherTimer();

            // The transport commands share IsTrackAvailableObservable, so they are enabled only
            // while the player has a track. OnPlayStateChanged re-raises their CanExecuteChanged
            // after each state change.
            rewindCommand = new DelegateCommand(
                execute: videoPlayer.Rewind,
                canExecuteObservable: IsTrackAvailableObservable);
            // Pauses only when the player is actually playing, so pressing it while paused or
            // buffering does nothing.
            pauseCommand = new DelegateCommand(
                execute: () =>
                {
                    if (videoPlayer.PlayerState == PlayState.Playing)
                    {
                        videoPlayer.Pause();
                    }
                },
                canExecuteObservable: IsTrackAvailableObservable);

            toggleControlsCommand = new DelegateCommand(OnToggleControls);

            playCommand = new DelegateCommand(
                execute: videoPlayer.Play,
                canExecuteObservable: IsTrackAvailableObservable);
            fastForwardCommand = new DelegateCommand(
                execute: videoPlayer.FastForward,
                canExecuteObservable: IsTrackAvailableObservable);
            // Resume runs the same Play call as PlayCommand.
            resumeCommand = new DelegateCommand(
                execute: videoPlayer.Play,
                canExecuteObservable: IsTrackAvailableObservable);

            toggleFillCommand = new DelegateCommand(
                execute: () =>
                {
                    FillVideo = !FillVideo;
                });

            switchToAudioCommand = new DelegateCommand(OnSwitchToAudio);

            // The skip commands have no can-execute predicate. OnSkipForward checks for a track
            // itself.
            skipForwardCommand = new DelegateCommand(OnSkipForward);
            skipBackwardCommand = new DelegateCommand(OnSkipBackward);

            // call the play state changed handler to set the initial UI state
            OnPlayStateChanged(this.videoPlayer.PlayerState);

            timer.Interval = PlayProgressUpdateInterval;
            timer.Tick += UpdateProgress;
            timer.Start();
        }

        protected override bool CanHandleNavigation(Uri baseUri)
        {
            // Accepts the video page URI once its query is removed, or any URI with a deeplink
            // query key, whatever its path.
            var isViewUri = baseUri.RemoveQuery() == ViewUris.NowPlayingVideo();
            var isDeepLink = baseUri.GetQueryValues().ContainsKey("deeplink");
            return isViewUri || isDeepLink;
        }

        protected override void OnNavigatedTo(NavigationEventArgs args)
        {
            // don't fill the video just because the user goes back to the page from his last time
            FillVideo = false;

            // Playback starts only on a New navigation. Any other mode, such as Back, keeps the
            // current track.
            if (args.NavigationMode == NavigationMode.New)
            {
                var query = NavigationService.SourceParams;
                if (query.ContainsKey("subscriptionId"))
                {
                    // A deeplink of nowplaying only opens the page on the current track. Any other
                    // deeplink value, or none, starts the feed.
                    if (!query.ContainsKey("deeplink") ||
                        query["deeplink"] != "nowplaying")
                    {
                        // new Guid throws a FormatException if subscriptionId is not a valid GUID
                        // string.
                        var feedId = new Guid(query["subscriptionId"]);

                        EpisodeSelection selection;
                        // deeplink=new selects the next episode. Example: subscriptionId with
                        // deeplink=new posts PlayFeed with Next, and subscriptionId alone posts it
                        // with Latest.
                        if (query.ContainsKey("deeplink") && query["deeplink"] == "new")
                        {
                            selection = EpisodeSelection.Next;
                        }
                        else
                        {
                            selection = EpisodeSelection.Latest;
                        }

                        // Playback is requested by message. This view model only posts PlayFeed.
                        messenger.Post(new PlayFeed(feedId, selection));
                    } 
                }
            }

            base.OnNavigatedTo(args);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // pause when the user navigates back away from the page
            if (e.NavigationMode == NavigationMode.Back && 
                videoPlayer.Track != null &&
                videoPlayer.PlayerState != PlayState.Paused)
            {
                videoPlayer.Pause();
            }

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Hides the controls once. The countdown starts again only from OnToggleControls or from a
        /// Playing state change.
        /// </summary>
        void OnAutoHideControls(object sender, EventArgs e)
        {
            hideControlsTimer.Stop();

            ControlsVisible = false;
        }
        
        /// <summary>
        /// Restarts the three-second countdown only if it is already running, so an action taken
        /// while paused does not start auto-hide.
        /// </summary>
        void ProlongHideControlsTimeout()
        {
            if (hideControlsTimer.IsEnabled)
            {
                hideControlsTimer.Stop();
                hideControlsTimer.Start();
            }
        }

        void OnSkipBackward()
        {
            // Jumps back 7 seconds, clamped at zero. From 0:05 the target is -0:02, which becomes
            // 0:00.
            var backPosition = videoPlayer.Position.Subtract(TimeSpan.FromSeconds(7));
            if (backPosition < TimeSpan.Zero)
                backPosition = TimeSpan.Zero;

            videoPlayer.Position = backPosition;
            // Refreshes the time text at once instead of waiting for the next timer tick.
            UpdateProgress();
            ProlongHideControlsTimeout();
        }
       
        void OnSkipForward()
        {
            var track = videoPlayer.Track;

            // With no track, or a zero duration, there is no end to clamp to, so the skip is
            // ignored.
            if (track == null || track.Duration == new TimeSpan())
                return;

            // Jumps forward 30 seconds, clamped to the track's end. At 9:45 of a 10:00 track the
            // target 10:15 becomes 10:00.
            var fwdPosition = videoPlayer.Position.Add(TimeSpan.FromSeconds(30));
            if (fwdPosition >= track.Duration)
                fwdPosition = track.Duration;

            videoPlayer.Position = fwdPosition;
            UpdateProgress();
            ProlongHideControlsTimeout();
        }

        void OnSwitchToAudio()
        {
            // Pauses first, even when the track turns out not to be an episode. In that case
            // nothing else happens.
            videoPlayer.Pause();

            var track = videoPlayer.Track;

            if (track != null)
            {
                // The position is read before the track is cleared, so the audio episode is posted
                // with the point the video had reached.
                var position = videoPlayer.Position;
                var trackData = new TrackData(track.Tag);
                if (trackData.IsEpisode)
                {
                    // a bug in the BackgroundAudioPlayer causes a hang when the switch happens too quickly.
                    // somehow setting the track to null appears to fix that.
                    videoPlayer.Track = null;

                    // Posted with navigate: false because this method changes the page itself with
                    // Replace on the next line.
                    messenger.Post(new PlayEpisode(trackData, MediaType.Audio, position, navigate: false));
                    NavigationService.Replace(ViewUris.NowPlaying());
                }
            }
        }

        public Boolean SwitchToAudioIsSupported { get; private set; }
        /// <summary>
        /// Recomputed on every read from the current track's tag. This class raises no change
        /// notification for it.
        /// </summary>
        public Boolean CanSwitchToAudio
        {
            get
            {
                var track = videoPlayer.Track;
                if (track != null)
                {
                    var trackData = new TrackData(track.Tag);
                    return trackData.IsEpisode;
                }

                return false;
            }
        }

        /// <summary>
        /// Showing the controls starts the auto-hide countdown only while playing. While paused
        /// they stay up, and hiding them does not stop the timer.
        /// </summary>
        void OnToggleControls()
        {
            ControlsVisible = !ControlsVisible;

            if (ControlsVisible)
            {
                if (videoPlayer.PlayerState == PlayState.Playing)
                {
                    hideControlsTimer.Start();
                }
            }
        }

        private void OnPlayStateChanged(object sender, EventArgs e)
        {
            OnPlayStateChanged(videoPlayer.PlayerState);
        }

        private void OnPlayStateChanged(PlayState playerState)
        {
            IsOpening = playerState == PlayState.Unknown || playerState == PlayState.BufferingStarted;
            OnPropertiesChanged("IsOpening");

            // While playing, visible controls get a running hide timer. Any other state stops the
            // timer and forces the controls on, so they always show when playback is not running.
            if (playerState == PlayState.Playing)
            {
                if (ControlsVisible)
                {
                    if (!hideControlsTimer.IsEnabled)
                    {
                        hideControlsTimer.Start();
                    }
                }
            }
            else
            {
                if (hideControlsTimer.IsEnabled)
                {
                    hideControlsTimer.Stop();
                }
                ControlsVisible = true;
            }

            switch (playerState)
            {
                // Scrubbing polls at 50 ms so the time text keeps up with the moving position.
                case PlayState.FastForwarding:
                case PlayState.Rewinding:
                    UpdateProgressInterval(ScrubProgressUpdateInterval);
                    break;

                case PlayState.Playing:
                    // The first Playing state sets State to Playing and refreshes the text at
                    // once. Later Playing states only restore the normal polling rate, for example
                    // after fast-forwarding.
                    if (!hasStartedPlaying)
                    {
                        hasStartedPlaying = true;
                        State = NowPlayingState.Playing;
                        UpdateProgress();
                    }
                    UpdateProgressInterval(PlayProgressUpdateInterval);
                    break;

                case PlayState.TrackEnded:
                    UpdateProgress();
                    break;
                    
                case PlayState.BufferingStarted:
                    // Buffering before the first Playing state leaves State unchanged. Only
                    // buffering during playback is reported as Buffering.
                    if (hasStartedPlaying)
                        State = NowPlayingState.Buffering;
                    break;

                case PlayState.Error:
                    messenger.Post(new ShowMessageBox(Strings.PlaybackErrorMessage, Strings.ErrorTitle));
                    videoPlayer.Stop();
                    break;

                case PlayState.Shutdown:
                    // On shutdown, leaves the page only if it is the current page, going back or
                    // to the subscription list.
                    if (IsCurrent)
                    {
                        NavigationService.GoBackOrGoHome(ViewUris.SubscriptionList);
                    }
                    break;
            }
            
            // These properties are read from the player, so they are re-raised after each state
            // change.
            OnPropertyChanged("Track");
            OnPropertyChanged("ShowPause");
            OnPropertyChanged("IsStreaming");

            // Command availability depends on the track, which can change along with the play
            // state.
            pauseCommand.FireCanExecuteChanged();
            playCommand.FireCanExecuteChanged();
            resumeCommand.FireCanExecuteChanged();
            fastForwardCommand.FireCanExecuteChanged();
            rewindCommand.FireCanExecuteChanged();
        }

        public Boolean IsOpening { get; set; }

        /// <summary>
        /// Stopping and starting around the interval change restarts the countdown, so the new rate
        /// applies from now.
        /// </summary>
        void UpdateProgressInterval(TimeSpan timeSpan)
        {
            timer.Stop();
            timer.Interval = timeSpan;
            timer.Start();
        }

        private void UpdateProgress(object sender, EventArgs e)
        {
            UpdateProgress();
        }

        /// <summary>
        /// Gets a value indicating that the user is able to scroll the position of the player.
        /// </summary>
        bool CanUpdateProgress
        {
            get
            {
                // Any exception while reading the player's track or state counts as not updatable,
                // so a timer tick does not throw from here.
                try
                {
                    return 
                        !isUpdatingProgress && 
                        videoPlayer.Track != null &&
                        (videoPlayer.PlayerState == PlayState.Playing ||
                         videoPlayer.PlayerState == PlayState.FastForwarding ||
                         videoPlayer.PlayerState == PlayState.Rewinding ||
                         videoPlayer.PlayerState == PlayState.Paused);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Updates the progress slider and the current position of the playback..
        /// </summary>
        void UpdateProgress()
        {
            if (!CanUpdateProgress)
                return;

            // The finally block clears the flag on every exit, including the early return when
            // reading the times fails.
            isUpdatingProgress = true;

            try
            {
                var track = videoPlayer.Track;
                double duration, position;
                try
                {
                    // Both values are floored to whole seconds, so a position of 0:59.9 shows
                    // 0:59. If reading them throws a SystemException, the update is abandoned.
                    duration = Math.Floor(track.Duration.TotalSeconds);
                    position = Math.Floor(videoPlayer.Position.TotalSeconds);
                }
                catch (SystemException ex)
                {
                    return;
                }

                // Progress is written to the field, not the property, so OnProgressChanged does
                // not seek the player to the value just read. Example: 90 s into a 360 s track
                // gives 0.25.
                progress = position == 0 || duration == 0 ? 0 : position / duration;
                Position = FormatTime(position);
                // Remaining time is position minus duration and is negative. For 90 of 360
                // seconds, FormatTime(-270) gives -4:30.
                TimeRemaining = FormatTime(position - duration);
                TrackLength = FormatTime(track.Duration.TotalSeconds);

                OnPropertyChanged("Progress");
                OnPropertyChanged("Position");
                OnPropertyChanged("TimeRemaining");
                OnPropertyChanged("TrackLength");
            }
            finally
            {
                isUpdatingProgress = false;
            }
        }

        /// <summary>
        /// Formats seconds as minutes:seconds with two-digit seconds. The int cast truncates toward
        /// zero and the minutes carry the sign. Example: 125.7 gives minutes 2 and seconds 125 -
        /// 120 = 5, shown as 2:05.
        /// </summary>
        private string FormatTime(double timeInSeconds)
        {
            var minutes = (int)timeInSeconds / 60;
            var seconds = (int)Math.Abs(timeInSeconds) - Math.Abs(minutes) * 60;
            return string.Format("{0:D}:{1:D2}", minutes, seconds);
        }

        public ICommand SwitchToAudioCommand
        {
            get { return switchToAudioCommand; }
        }
        public ICommand ToggleControlsCommand
        {
            get { return toggleControlsCommand; }
        }
        public ICommand RewindCommand
        {
            get { return rewindCommand; }
        }
        public ICommand SkipBackwardCommand
        {
            get { return skipBackwardCommand; }
        }
        public ICommand FastForwardCommand
        {
            get { return fastForwardCommand; }
        }
        public ICommand SkipForwardCommand
        {
            get { return skipForwardCommand; }
        }
        public ICommand ResumeCommand
        {
            get { return resumeCommand; }
        }
        public ICommand PlayCommand
        {
            get { return playCommand; }
        }
        public ICommand PauseCommand
        {
            get { return pauseCommand; }
        }
        public bool ShowPause
        {
            get { return videoPlayer.PlayerState == PlayState.Playing; }
        }
        public VideoTrack Track
        {
            get { return videoPlayer.Track; }
        }
        public bool ControlsVisible
        {
            get { return controlsVisible; }
            set
            {
                controlsVisible = value;
                OnPropertyChanged("ControlsVisible");
            }
        }
        /// <summary>
        /// Can-execute predicate for the transport commands: true only while the player has a
        /// track.
        /// </summary>
        private bool IsTrackAvailableObservable()
        {
            return videoPlayer.Track != null;
        }
        

        //
        // Progress bar/scrubbing support
        //

        

        public double Progress
        {
            get { return progress; }
            set
            {
                // The comparison uses the raw value, so a value outside 0..1 is clamped and still
                // triggers a seek. For example, 1.2 becomes 1.
                if (progress != value)
                {
                    progress = NormalizeProgress(value);

                    OnProgressChanged();
                    OnPropertyChanged("Progress");
                }
            }
        }

        private double NormalizeProgress(double input)
        {
            if (input < 0)
            {
                return 0;
            }
            if (input > 1)
            {
                return 1;
            }
            return input;
        }

        void OnProgressChanged()
        {
            if (videoPlayer.Track != null)
            {
                // Converts the fraction to ticks and caps the result one second before the end.
                // Seeking to 1.0 on a 10:00 track lands at 9:59.
                long position = (long)(progress * videoPlayer.Track.Duration.Ticks);
                position = Math.Min(videoPlayer.Track.Duration.Add(TimeSpan.FromSeconds(-1)).Ticks, position);
                videoPlayer.Position = new TimeSpan(position);
                ProlongHideControlsTimeout();
                // UpdateProgress writes only the progress field, so this refresh does not call
                // back into the seek.
                UpdateProgress();
            }
        }

        /// <summary>
        /// Set by UpdateProgress, which raises their change notifications.
        /// </summary>
        public String Position { get; private set; }
        public String TimeRemaining { get; private set; }
        public String TrackLength { get; private set; }
        public Boolean IsStreaming
        {
            get
            {
                var track = videoPlayer.Track;
                // A track with an absolute source URI counts as streaming. A relative URI does
                // not.
                return track != null && track.Source.IsAbsoluteUri;
            }
        }


        public ICommand ToggleFillCommand
        {
            get { return toggleFillCommand; }
        }

        //
        // IDisposable support.
        //

        public override void Dispose()
        {
            timer.Stop();
            base.Dispose();
        }

        public NowPlayingState State
        {
            get { return state; }
            set
            {
                state = value;
                OnPropertyChanged("State");
            }
        }

        public bool FillVideo
        {
            get { return fillVideo; }
            set
            {
                fillVideo = value;
                // Changing the fill mode counts as user activity and postpones auto-hide if it is
                // running.
                ProlongHideControlsTimeout();
                OnPropertyChanged("FillVideo");
            }
        }
    }
}
