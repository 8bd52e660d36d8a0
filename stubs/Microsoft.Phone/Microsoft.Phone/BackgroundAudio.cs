// Stand-in for the phone's background audio player and its audio agent: the player
// keeps the track, position (advancing with the clock while playing), state and volume,
// and passes the app's requests and its state changes to the AudioPlayerAgent declared
// in WMAppManifest.xml, one call at a time, as the phone does; the app hears of a state
// change once the agent has handled it (saved the position). No sound is played; a
// track's duration comes from a WAV file's header.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace Microsoft.Phone.BackgroundAudio
{
    public enum PlayState
    {
        Unknown,
        Stopped,
        Paused,
        Playing,
        BufferingStarted,
        BufferingStopped,
        TrackReady,
        TrackEnded,
        Rewinding,
        FastForwarding,
        Shutdown,
        Error
    }

    public enum UserAction
    {
        Stop = 1,
        Pause,
        Play,
        SkipNext,
        SkipPrevious,
        FastForward,
        Rewind,
        Seek
    }

    [Flags]
    public enum EnabledPlayerControls : long
    {
        None = 0,
        SkipNext = 1,
        SkipPrevious = 2,
        FastForward = 4,
        Rewind = 8,
        Pause = 16,
        All = 31
    }

    public class AudioTrack : INotifyPropertyChanged
    {
        private string tag;

        public AudioTrack()
        {
        }

        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt)
            : this(source, title, artist, album, albumArt, null, EnabledPlayerControls.All)
        {
        }

        public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
        {
            Source = source;
            Title = title;
            Artist = artist;
            Album = album;
            AlbumArt = albumArt;
            this.tag = tag;
            PlayerControls = enabledControls;
        }

        public Uri Source { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public Uri AlbumArt { get; set; }
        public EnabledPlayerControls PlayerControls { get; set; }
        public TimeSpan Duration { get; internal set; }

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public void BeginEdit()
        {
        }

        public void EndEdit()
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(null));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Reads the duration from a WAV header at the track's source; other formats stay unknown.</summary>
        internal void ReadDuration()
        {
            try
            {
                Duration = MediaClock.ReadDuration(Source);
            }
            catch (Exception)
            {
                Duration = TimeSpan.Zero;
            }
        }
    }

    public abstract class AudioPlayerAgent : BackgroundAgent
    {
        protected virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            NotifyComplete();
        }

        protected virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            NotifyComplete();
        }

        /// <summary>
        /// Nothing in this player ever calls OnError, because no media is opened that could fail.
        /// The phone's player calls it when a track fails to play.
        /// </summary>
        protected virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            NotifyComplete();
        }

        internal void PlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            OnPlayStateChanged(player, track, playState);
        }

        internal void UserActionRequested(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            OnUserAction(player, track, action, param);
        }
    }

    public sealed class BackgroundAudioPlayer
    {
        private static readonly TimeSpan SkipInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan AgentTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan BufferingTime = TimeSpan.FromMilliseconds(250);
        private int playGeneration;
        private static BackgroundAudioPlayer instance;

        private readonly object lockObject = new object();
        private readonly BlockingCollection<(Action<AudioPlayerAgent> Call, Action Then)> agentCalls = new BlockingCollection<(Action<AudioPlayerAgent>, Action)>();
        private readonly AsyncLocal<bool> inAgent = new AsyncLocal<bool>();
        private readonly MediaClock clock;
        private Thread agentThread;
        private AudioTrack track;
        private PlayState playerState = PlayState.Stopped;

        private BackgroundAudioPlayer()
        {
            Volume = 0.85;
            clock = new MediaClock(() => SetState(PlayState.TrackEnded));
        }

        public static BackgroundAudioPlayer Instance
        {
            get { return instance ?? (instance = new BackgroundAudioPlayer()); }
        }

        public event EventHandler PlayStateChanged;

        public double Volume { get; set; }

        /// <summary>
        /// Error is only ever cleared here, and the player never enters the Error state. On the
        /// phone, this property holds the failure that put the player into Error.
        /// </summary>
        public Exception Error { get; private set; }

        /// <summary>
        /// Any open track counts as seekable here, whatever its source. The phone's player answers
        /// from the media that is actually open.
        /// </summary>
        public bool CanSeek
        {
            get { return track != null; }
        }

        public PlayState PlayerState
        {
            get { return playerState; }
        }

        public AudioTrack Track
        {
            get { return track; }
            set
            {
                lock (lockObject)
                {
                    Interlocked.Increment(ref playGeneration);
                    clock.Stop();
                    clock.Duration = TimeSpan.Zero;
                    clock.Position = TimeSpan.Zero;
                    track = value;
                    Error = null;
                }
                if (value == null)
                {
                    SetState(PlayState.Stopped);
                    return;
                }
                value.ReadDuration();
                clock.Duration = value.Duration;
                SetState(PlayState.TrackReady);
            }
        }

        public TimeSpan Position
        {
            get { return clock.Position; }
            set
            {
                if (!RequestedByApp(UserAction.Seek, value))
                    clock.Position = value;
            }
        }

        /// <summary>Plays a newly opened track once it has buffered, as the phone's player does; a paused or stopped track it has open resumes at once.</summary>
        public void Play()
        {
            if (RequestedByApp(UserAction.Play, null) || track == null)
                return;
            var generation = Interlocked.Increment(ref playGeneration);
            var resuming = playerState == PlayState.Paused || playerState == PlayState.Stopped;
            if (!resuming)
                SetState(PlayState.BufferingStarted);
            System.Threading.Tasks.Task.Delay(resuming ? TimeSpan.Zero : BufferingTime).ContinueWith(_ =>
            {
                lock (lockObject)
                {
                    if (generation != playGeneration)
                        return;
                    clock.Start();
                }
                SetState(PlayState.Playing);
            });
        }

        public void Pause()
        {
            if (RequestedByApp(UserAction.Pause, null) || track == null)
                return;
            Interlocked.Increment(ref playGeneration);
            clock.Stop();
            SetState(PlayState.Paused);
        }

        /// <summary>Stops playing; the stand-in keeps the position, which the agent saves.</summary>
        public void Stop()
        {
            if (RequestedByApp(UserAction.Stop, null) || track == null)
                return;
            Interlocked.Increment(ref playGeneration);
            clock.Stop();
            SetState(PlayState.Stopped);
        }

        /// <summary>
        /// Here, fast forward and rewind move the position by 10 seconds at once and leave the
        /// state as it is. The phone's player instead enters FastForwarding or Rewinding and keeps
        /// moving until Play is called.
        /// </summary>
        public void FastForward()
        {
            if (!RequestedByApp(UserAction.FastForward, null))
                clock.Position += SkipInterval;
        }

        public void Rewind()
        {
            if (!RequestedByApp(UserAction.Rewind, null))
                clock.Position -= SkipInterval;
        }

        public void SkipNext()
        {
            RequestedByApp(UserAction.SkipNext, null);
        }

        public void SkipPrevious()
        {
            RequestedByApp(UserAction.SkipPrevious, null);
        }

        public void Close()
        {
            lock (lockObject)
            {
                Interlocked.Increment(ref playGeneration);
                clock.Stop();
                clock.Position = TimeSpan.Zero;
                track = null;
                playerState = PlayState.Stopped;
            }
        }

        private void SetState(PlayState state)
        {
            playerState = state;
            var current = track;
            CallAgent(agent => agent.PlayStateChanged(this, current, state), () => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var handler = PlayStateChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }));
        }

        /// <summary>A request from the app goes to the agent as a user action; the agent's own calls act on the player.</summary>
        private bool RequestedByApp(UserAction action, object param)
        {
            if (inAgent.Value || !HasAgent)
                return false;
            var current = track;
            CallAgent(agent => agent.UserActionRequested(this, current, action, param));
            return true;
        }

        private bool HasAgent
        {
            get
            {
                lock (lockObject)
                {
                    if (agentThread == null)
                    {
                        var agent = AppManifest.CreateAgent("AudioPlayerAgent") as AudioPlayerAgent;
                        if (agent == null)
                            return false;
                        agentThread = new Thread(() => RunAgent(agent)) { IsBackground = true, Name = "Audio agent" };
                        agentThread.Start();
                    }
                    return true;
                }
            }
        }

        /// <summary>Queues the call for the agent; <paramref name="then"/> runs once the agent has completed it.</summary>
        private void CallAgent(Action<AudioPlayerAgent> call, Action then = null)
        {
            if (HasAgent)
                agentCalls.Add((call, then));
            else if (then != null)
                then();
        }

        private void RunAgent(AudioPlayerAgent agent)
        {
            inAgent.Value = true;
            foreach (var call in agentCalls.GetConsumingEnumerable())
            {
                using (var completed = new ManualResetEventSlim())
                {
                    Action onCompleted = completed.Set;
                    agent.Completed += onCompleted;
                    try
                    {
                        call.Call(agent);
                        completed.Wait(AgentTimeout);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Audio agent failed: " + ex);
                    }
                    finally
                    {
                        agent.Completed -= onCompleted;
                        if (call.Then != null)
                            call.Then();
                    }
                }
            }
        }
    }
}
