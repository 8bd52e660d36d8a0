// Stand-in for the phone's background audio player and its audio agent: the player
// keeps the track, position (advancing with the clock while playing), state and volume,
// and passes the app's requests and its state changes to the AudioPlayerAgent declared
// in WMAppManifest.xml, one call at a time, as the phone does. No sound is played; a
// track's duration comes from a WAV file's header.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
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
                byte[] header;
                if (Source.IsAbsoluteUri && (Source.Scheme == "http" || Source.Scheme == "https"))
                {
                    using (var client = new HttpClient())
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, Source);
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 4095);
                        header = client.SendAsync(request).Result.Content.ReadAsByteArrayAsync().Result;
                    }
                }
                else
                {
                    var path = (Source.IsAbsoluteUri ? Source.AbsolutePath : Source.OriginalString).Replace('\\', '/').TrimStart('/');
                    using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (var file = store.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        header = new byte[Math.Min(4096, file.Length)];
                        file.Read(header, 0, header.Length);
                    }
                }
                Duration = WaveDuration(header);
            }
            catch (Exception)
            {
                Duration = TimeSpan.Zero;
            }
        }

        private static TimeSpan WaveDuration(byte[] header)
        {
            if (header.Length < 12 || System.Text.Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
                return TimeSpan.Zero;
            int byteRate = 0;
            for (int offset = 12; offset + 8 <= header.Length; )
            {
                var id = System.Text.Encoding.ASCII.GetString(header, offset, 4);
                var size = BitConverter.ToInt32(header, offset + 4);
                if (id == "fmt ")
                    byteRate = BitConverter.ToInt32(header, offset + 16);
                else if (id == "data" && byteRate > 0)
                    return TimeSpan.FromSeconds((double)(uint)size / byteRate);
                offset += 8 + size + (size & 1);
            }
            return TimeSpan.Zero;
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

        internal void ErrorOccurred(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            OnError(player, track, error, isFatal);
        }
    }

    public sealed class BackgroundAudioPlayer
    {
        private static readonly TimeSpan SkipInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan AgentTimeout = TimeSpan.FromSeconds(30);
        private static BackgroundAudioPlayer instance;

        private readonly object lockObject = new object();
        private readonly BlockingCollection<Action<AudioPlayerAgent>> agentCalls = new BlockingCollection<Action<AudioPlayerAgent>>();
        private readonly AsyncLocal<bool> inAgent = new AsyncLocal<bool>();
        private readonly Stopwatch clock = new Stopwatch();
        private Thread agentThread;
        private AudioTrack track;
        private TimeSpan position;
        private PlayState playerState = PlayState.Stopped;
        private Timer endTimer;

        private BackgroundAudioPlayer()
        {
            Volume = 0.85;
        }

        public static BackgroundAudioPlayer Instance
        {
            get { return instance ?? (instance = new BackgroundAudioPlayer()); }
        }

        public event EventHandler PlayStateChanged;

        public double Volume { get; set; }

        public Exception Error { get; private set; }

        public bool CanSeek
        {
            get { return track != null; }
        }

        public bool CanPause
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
                    StopClock();
                    position = TimeSpan.Zero;
                    track = value;
                    Error = null;
                }
                if (value == null)
                {
                    SetState(PlayState.Stopped);
                    return;
                }
                value.ReadDuration();
                SetState(PlayState.TrackReady);
            }
        }

        public TimeSpan Position
        {
            get
            {
                lock (lockObject)
                    return Clamp(position + clock.Elapsed);
            }
            set
            {
                if (RequestedByApp(UserAction.Seek, value))
                    return;
                lock (lockObject)
                {
                    var playing = clock.IsRunning;
                    StopClock();
                    position = Clamp(value);
                    if (playing)
                        StartClock();
                }
            }
        }

        public void Play()
        {
            if (RequestedByApp(UserAction.Play, null) || track == null)
                return;
            lock (lockObject)
            {
                if (track.Duration > TimeSpan.Zero && position >= track.Duration)
                    position = TimeSpan.Zero;
                StartClock();
            }
            SetState(PlayState.Playing);
        }

        public void Pause()
        {
            if (RequestedByApp(UserAction.Pause, null) || track == null)
                return;
            lock (lockObject)
                StopClock();
            SetState(PlayState.Paused);
        }

        public void Stop()
        {
            if (RequestedByApp(UserAction.Stop, null) || track == null)
                return;
            lock (lockObject)
            {
                StopClock();
                position = TimeSpan.Zero;
            }
            SetState(PlayState.Stopped);
        }

        public void FastForward()
        {
            if (!RequestedByApp(UserAction.FastForward, null))
                Position = Position + SkipInterval;
        }

        public void Rewind()
        {
            if (!RequestedByApp(UserAction.Rewind, null))
                Position = Position - SkipInterval;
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
                StopClock();
                track = null;
                position = TimeSpan.Zero;
                playerState = PlayState.Stopped;
            }
        }

        private TimeSpan Clamp(TimeSpan value)
        {
            if (value < TimeSpan.Zero)
                return TimeSpan.Zero;
            if (track != null && track.Duration > TimeSpan.Zero && value > track.Duration)
                return track.Duration;
            return value;
        }

        private void StartClock()
        {
            clock.Restart();
            if (track.Duration > TimeSpan.Zero)
                endTimer = new Timer(_ => OnTrackEnded(), null, track.Duration - position, Timeout.InfiniteTimeSpan);
        }

        private void StopClock()
        {
            position = Clamp(position + clock.Elapsed);
            clock.Reset();
            if (endTimer != null)
            {
                endTimer.Dispose();
                endTimer = null;
            }
        }

        private void OnTrackEnded()
        {
            lock (lockObject)
            {
                if (!clock.IsRunning)
                    return;
                if (position + clock.Elapsed < track.Duration)
                {
                    endTimer.Change(track.Duration - position - clock.Elapsed + TimeSpan.FromMilliseconds(1), Timeout.InfiniteTimeSpan);
                    return;
                }
                StopClock();
                position = track.Duration;
            }
            SetState(PlayState.TrackEnded);
        }

        private void SetState(PlayState state)
        {
            playerState = state;
            var current = track;
            CallAgent(agent => agent.PlayStateChanged(this, current, state));
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var handler = PlayStateChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            });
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

        private void CallAgent(Action<AudioPlayerAgent> call)
        {
            if (HasAgent)
                agentCalls.Add(call);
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
                        call(agent);
                        completed.Wait(AgentTimeout);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Audio agent failed: " + ex);
                    }
                    finally
                    {
                        agent.Completed -= onCompleted;
                    }
                }
            }
        }
    }
}
