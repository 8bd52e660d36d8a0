/*
 * View model for a now-playing audio page that wraps a background audio player facade and exposes
 * transport commands plus progress text for binding. While the page is shown it listens to the
 * player's PlayStateChanged event. A DispatcherTimer polls the track's duration and position every
 * second while playing, or every 50 ms while fast-forwarding or rewinding. Skip commands move the
 * displayed position at once and set commitDurationNextUpdate, so the next timer tick writes the
 * cached position into the player instead of reading it. OnNavigatedTo must run before polling or
 * state handling starts, and OnNavigatedFrom undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using Selrolia.WindowsPhone.Views;
using Microsoft.Phone.BackgroundAudio;

namespace Selrolia.WindowsPhone.ViewModels
{
	public class NowPlayingViewModel : ViewModelBase, IDisposable
	{
		private const string TimeSpanFormatString = @"mm\:ss";
		private readonly TimeSpan PlayProgressUpdateInterval = TimeSpan.FromSeconds(1);
		private readonly TimeSpan ScrubProgressUpdateInterval = TimeSpan.FromMilliseconds(50);

		private IMessenger messenger;
		private IBackgroundAudioPlayerFacade audioPlayerFacade;
		private DispatcherTimer timer;
		/// <summary>
		/// Cached from the last successful poll or skip; the skip commands read and write these
		/// values between ticks.
		/// </summary>
		private TimeSpan lastKnownDuration = TimeSpan.Zero;
		private TimeSpan lastKnownPosition = TimeSpan.Zero;
		/// <summary>
		/// Holds the player's track weakly, so Track returns null if the object has been collected;
		/// it is refreshed on each play state change.
		/// </summary>
		private WeakReference trackReference = new WeakReference(null);
		/// <summary>
		/// When set, the next UpdateProgress seeks the player to lastKnownPosition instead of
		/// polling it.
		/// </summary>
		private bool commitDurationNextUpdate;
		/// <summary>
		/// Tracks whether Playing has been seen since the last Unknown state, so Buffering is shown
		/// only after playback has begun.
		/// </summary>
		private bool hasStartedPlaying;
		/// <summary>
		/// Guards against re-entry while the player is being read.
		/// </summary>
		private bool isUpdatingProgress;
		private bool isScrubbing;

		private readonly DelegateCommand rewindCommand;
		private readonly DelegateCommand resumeCommand;
		private readonly DelegateCommand playCommand;
		private readonly DelegateCommand skipForwardCommand;
		private readonly DelegateCommand skipBackwardCommand;
		private readonly DelegateCommand switchToVideoCommand;
		private NowPlayingState state;
		private DelegateCommand fastForwardCommand;
		private DelegateCommand pauseCommand;

		public NowPlayingViewModel( IBackgroundAudioPlayerFacade audioPlayerFacade, IMessenger messenger, INavigationService navigationService )
			: base( navigationService )
		{
			this.audioPlayerFacade = audioPlayerFacade;
			this.messenger = messenger;

			timer = new DispatcherTimer();

			rewindCommand = new DelegateCommand( audioPlayerFacade.Rewind, IsTrackAvailableObservable );
			pauseCommand = new DelegateCommand( () =>
			                                    {
			                                    	if( audioPlayerFacade.PlayerState == PlayState.Playing )
			                                    	{
			                                    		audioPlayerFacade.Stop();
			                                    	}
			                                    }, IsTrackAvailableObservable );
			playCommand = new DelegateCommand( audioPlayerFacade.Play, IsTrackAvailableObservable );
			fastForwardCommand = new DelegateCommand( audioPlayerFacade.FastForward, IsTrackAvailableObservable );
			resumeCommand = new DelegateCommand( audioPlayerFacade.Play, IsTrackAvailableObservable );
			skipForwardCommand = new DelegateCommand( OnSkipForward );
			skipBackwardCommand = new DelegateCommand( OnSkipBackward );
			switchToVideoCommand = new DelegateCommand( OnSwitchToVideo );

			timer.Interval = PlayProgressUpdateInterval;
			timer.Tick += UpdateProgress;
		}

		/// <summary>
		/// Accepts the now-playing URI with any query removed, or any URI whose query has a
		/// "deeplink" key.
		/// </summary>
		protected override bool CanHandleNavigation( Uri baseUri )
		{
			var nowPlayingUri = ViewUris.NowPlaying();
			var matchesUri = baseUri.RemoveQuery() == nowPlayingUri;

            return matchesUri || baseUri.GetQueryValues().ContainsKey( "deeplink" );
		}

		/// <summary>
		/// On a New navigation with a subscriptionId, posts PlayFeed: NextUnheard when deeplink is
		/// "new", otherwise Queue. A "nowplaying" deeplink instead only resumes a paused player.
		/// The Guid constructor throws if subscriptionId is not a GUID.
		/// </summary>
		protected override void OnNavigatedTo( NavigationEventArgs args )
		{
			// Play the selected episode on a true navigation
            if ( args.NavigationMode == NavigationMode.New )
            {
                IDictionary<string, string> parameters = NavigationService.SourceParams;
                if ( parameters.ContainsKey( "subscriptionId" ) )
                {
                    // Don't start over if deep link from tile
                    if ( !parameters.ContainsKey( "deeplink" ) || parameters[ "deeplink" ] != "nowplaying" )
                    {
                        var id = new Guid( parameters[ "subscriptionId" ] );
                        EpisodeSelection selection = ( parameters.ContainsKey( "deeplink" ) && parameters[ "deeplink" ] == "new" )
                                              ? EpisodeSelection.NextUnheard
                                              : EpisodeSelection.Queue;

                        messenger.Post( new PlayFeed( id, selection ) );
                    }
                    else if ( audioPlayerFacade.PlayerState == PlayState.Paused )
                    {
                        audioPlayerFacade.Play();
                    }
                }
            }

			// Clears cached progress so values from an earlier visit are not shown. The handler is
			// then called directly to match the current player state.
			trackReference = new WeakReference( null );
			lastKnownDuration = lastKnownPosition = TimeSpan.Zero;

			UpdateProgressInterval( timer.Interval );
			audioPlayerFacade.PlayStateChanged += OnPlayStateChanged;
			OnPlayStateChanged( audioPlayerFacade.PlayerState );

			base.OnNavigatedTo( args );
		}

		protected override void OnNavigatedFrom( NavigationEventArgs e )
		{
			// Unsubscribing and stopping the timer keeps this instance from reacting to the player
			// while the page is not shown.
			audioPlayerFacade.PlayStateChanged -= OnPlayStateChanged;
			timer.Stop();

			base.OnNavigatedFrom( e );
		}

		private void OnPlayStateChanged( object sender, EventArgs e )
		{
			OnPlayStateChanged( audioPlayerFacade.PlayerState );
		}

		/// <summary>
		/// Maps player states to view state and timer speed. Entering a scrub state sets
		/// commitDurationNextUpdate, so the first fast tick writes the last polled position back to
		/// the player. Unknown resets to Opening and clears hasStartedPlaying.
		/// </summary>
		private void OnPlayStateChanged( PlayState playerState )
		{
			switch( playerState )
			{
				case PlayState.FastForwarding:
				case PlayState.Rewinding:

					isScrubbing = true;
					commitDurationNextUpdate = true;
					UpdateProgressInterval( ScrubProgressUpdateInterval );
					break;

				case PlayState.Playing:

					if( isScrubbing )
					{
						isScrubbing = false;
					}

					if( !hasStartedPlaying )
					{
						hasStartedPlaying = true;
						this.State = NowPlayingState.Playing;
						UpdateProgress();
					}

					UpdateProgressInterval( PlayProgressUpdateInterval );
					break;

				case PlayState.Stopped:

					// Stopped fails CanUpdateProgress, so this call only has an effect when a
					// pending seek is to be committed.
					UpdateProgress();
					break;

				case PlayState.BufferingStarted:

					if( hasStartedPlaying )
					{
						this.State = NowPlayingState.Buffering;
					}
					break;

				case PlayState.Error:

					messenger.Post( new ShowMessageBox(Strings.PlaybackErrorMessage, Strings.ErrorTitle) );
					audioPlayerFacade.Stop();

					break;

				case PlayState.Unknown:
					this.State = NowPlayingState.Opening;
					hasStartedPlaying = false;
					break;
			}

			// The work after the switch runs for every state. It refreshes the track reference,
			// raises change notifications and re-evaluates the five commands whose availability
			// depends on a track being present.
			trackReference = new WeakReference( audioPlayerFacade.Track );
			this.OnPropertyChanged( "Track" );
			this.OnPropertyChanged( "ShowPause" );
			this.OnPropertyChanged( "IsStreaming" );
			this.OnPropertyChanged( "IsOpened" );

			pauseCommand.FireCanExecuteChanged();
			playCommand.FireCanExecuteChanged();
			resumeCommand.FireCanExecuteChanged();
			fastForwardCommand.FireCanExecuteChanged();
			rewindCommand.FireCanExecuteChanged();
		}

		/// <summary>
		/// Restarting the timer resets its countdown, so the next tick comes one full interval from
		/// now.
		/// </summary>
		private void UpdateProgressInterval( TimeSpan timeSpan )
		{
			timer.Stop();
			timer.Interval = timeSpan;
			timer.Start();
		}

		private void UpdateProgress( object sender, EventArgs e )
		{
			UpdateProgress();
		}

		private bool CanUpdateProgress
		{
			get
			{
				// Polling is limited to a present track in a moving state.
				return audioPlayerFacade.Track != null &&
				       ( audioPlayerFacade.PlayerState == PlayState.Playing ||
				         audioPlayerFacade.PlayerState == PlayState.FastForwarding ||
				         audioPlayerFacade.PlayerState == PlayState.Rewinding );
			}
		}

		private void UpdateProgress()
		{
			// A pending seek is committed and this tick does no polling. The next tick reads the
			// new position.
			if( commitDurationNextUpdate )
			{
				commitDurationNextUpdate = false;
				audioPlayerFacade.Position = lastKnownPosition;
				return;
			}

			if( isUpdatingProgress || !CanUpdateProgress )
			{
				return;
			}

			isUpdatingProgress = true;
			TimeSpan duration, position;

			// The finally block clears the guard on every exit path, including the early returns.
			try
			{
				var track = audioPlayerFacade.Track;
				if( track == null )
				{
					return;
				}

				duration = track.Duration;
				position = audioPlayerFacade.Position;
			}
			catch
			{
				// The track may have expired after it was evaluated.
				return;
			}
			finally
			{
				isUpdatingProgress = false;
			}

			UpdateProgress( duration, position );
		}

		private void UpdateProgress( TimeSpan duration, TimeSpan position )
		{
			lastKnownDuration = duration;
			lastKnownPosition = position;

			// Both values are floored to whole seconds. For example, a duration of 245.7 s and a
			// position of 61.2 s give 245 and 61, Progress 61/245 ≈ 0.249, Position "01:01", and
			// TimeRemaining from -184 s. A zero on either side gives Progress 0 and avoids
			// dividing by zero.
			double durationInSeconds = Math.Floor( duration.TotalSeconds );
			double positionInSeconds = Math.Floor( position.TotalSeconds );

			Progress = positionInSeconds == 0 || durationInSeconds == 0 ? 0 : positionInSeconds / durationInSeconds;
			Position = FormatTime( positionInSeconds );
			TimeRemaining = FormatTime( positionInSeconds - durationInSeconds );

			OnPropertyChanged( "Progress" );
			OnPropertyChanged( "Position" );
			OnPropertyChanged( "TimeRemaining" );
		}

		private string FormatTime( double timeInSeconds )
		{
			// Integer division truncates toward zero, so -184 s gives minutes -3 and seconds 184 -
			// 180 = 4, formatted as "-03:04".
			int minutes = (int)timeInSeconds / 60;
			int seconds = (int)Math.Abs( timeInSeconds ) - Math.Abs( minutes ) * 60;
			return String.Format( "{0:D2}:{1:D2}", minutes, seconds );
		}

		/// <summary>
		/// Does nothing until a duration has been seen. It steps back 7 s, floored at zero.
		/// </summary>
		private void OnSkipBackward()
		{
			if( lastKnownDuration == TimeSpan.Zero ) return;

			TimeSpan updatedPosition = lastKnownPosition - TimeSpan.FromSeconds( 7 );
			if( updatedPosition < TimeSpan.Zero)
			{
				updatedPosition = TimeSpan.Zero;
			}

			// The timer restart delays the commit by a full interval. Repeated presses therefore
			// build on the updated lastKnownPosition before one seek is sent. For example,
			// starting at 100 s, two presses give 86 s.
			UpdateProgressInterval( timer.Interval );
			UpdateProgress( lastKnownDuration, updatedPosition );
			commitDurationNextUpdate = true;
		}

		/// <summary>
		/// Steps forward 30 s, capped at the last known duration. For example, a position of 100 s
		/// and a duration of 120 s give 120 s.
		/// </summary>
		private void OnSkipForward()
		{
			if( lastKnownDuration == TimeSpan.Zero ) return;

			TimeSpan updatedPosition = lastKnownPosition + TimeSpan.FromSeconds( 30 );
			if( updatedPosition >= lastKnownDuration )
			{
				updatedPosition = lastKnownDuration;
			}

			UpdateProgress( lastKnownDuration, updatedPosition );
			UpdateProgressInterval( timer.Interval );
			commitDurationNextUpdate = true;
		}

		/// <summary>
		/// Returns false with a zero duration when there is no track or reading it throws.
		/// </summary>
		private bool TryGetDuration( out TimeSpan duration )
		{
			duration = TimeSpan.Zero;
			try
			{
				var track = audioPlayerFacade.Track;
				if( track != null )
				{
					duration = track.Duration;
					return true;
				}
			}
			catch {}

			return false;
		}

		/// <summary>
		/// The position is read before Close, while the track is still open. For an episode,
		/// PlayEpisode is posted with video media at that position, and the page is replaced with
		/// the video view, so this page is not on the back stack.
		/// </summary>
		private void OnSwitchToVideo()
		{
			audioPlayerFacade.Stop();

			AudioTrack track = audioPlayerFacade.Track;
			if( track != null )
			{
				var position = audioPlayerFacade.Position;
				audioPlayerFacade.Close();

				var trackData = new TrackData( track.Tag );
				if( trackData.IsEpisode == false ) return; // should not happen, but safety first!

				messenger.Post( new PlayEpisode( trackData, MediaType.Video, position, false ) );

				NavigationService.Replace( ViewUris.NowPlayingVideo() );
			}
		}

		/// <summary>
		/// True only when the current track's Tag decodes to video media. Any exception while
		/// reading it gives false.
		/// </summary>
		public bool CanSwitchToVideo
		{
			get
			{
				try
				{
					AudioTrack track = audioPlayerFacade.Track;
					if ( track != null )
					{
						var trackData = new TrackData( track.Tag );
						return trackData.MediaType == MediaType.Video;
					}
					return false;
				}
				catch
				{
					return false;
				}
			}
		}

		public ICommand RewindCommand { get { return rewindCommand; } }
		public ICommand SkipBackwardCommand { get { return skipBackwardCommand; } }
		public ICommand FastForwardCommand { get { return fastForwardCommand; } }
		public ICommand SkipForwardCommand { get { return skipForwardCommand; } }
		public ICommand SwitchToVideoCommand { get { return switchToVideoCommand; } }
		public ICommand ResumeCommand { get { return resumeCommand; } }
		public ICommand PlayCommand { get { return playCommand; } }
		public ICommand PauseCommand { get { return pauseCommand; } }

		public bool ShowPause 
		{
			get 
			{
				return audioPlayerFacade.PlayerState == PlayState.Playing;
			} 
		}

		public AudioTrack Track
		{
			get { return (AudioTrack)trackReference.Target; }
		}

		/// <summary>
		/// Shared can-execute predicate for the rewind, pause, play, fast-forward and resume
		/// commands.
		/// </summary>
		private bool IsTrackAvailableObservable()
		{
			return audioPlayerFacade.Track != null;
		}

		public double Progress { get; private set; }
		public string Position { get; private set; }
		public string TimeRemaining { get; private set; }

		/// <summary>
		/// An absolute source URI is treated as streaming.
		/// </summary>
		public bool IsStreaming
		{
			get
			{
				return audioPlayerFacade.Track != null &&
				       audioPlayerFacade.Track.Source.IsAbsoluteUri;
			}
		}

		/// <summary>
		/// Requires a duration, so it stays false until the first successful poll or until a cached
		/// duration exists.
		/// </summary>
		public bool IsOpened
		{
			get
			{
				return Track != null &&
					lastKnownDuration != TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Stops the timer so its Tick handler no longer fires for this instance.
		/// </summary>
		public override void Dispose()
		{
			timer.Stop();
			base.Dispose();
		}

		/// <summary>
		/// The setter raises a change notification on every assignment, even when the value is
		/// unchanged.
		/// </summary>
		public NowPlayingState State 
		{ 
			get 
			{
				return state;
			} 
			
			set 
			{
				state = value; 
				this.OnPropertyChanged( "State" );
			}
		}
	}
}
