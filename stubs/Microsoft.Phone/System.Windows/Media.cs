// Stand-in for the phone's media playback: a clock that keeps the position of a track,
// advancing while it plays and ending at its duration, which is read from a WAV file's
// header (other formats: unknown, zero); and MediaElement, which plays on it. No sound
// or picture.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Media;

namespace System.Windows
{
    internal sealed class MediaClock
    {
        private readonly object lockObject = new object();
        private readonly Stopwatch watch = new Stopwatch();
        private readonly Action ended;
        private TimeSpan position;
        private Timer endTimer;

        public MediaClock(Action ended)
        {
            this.ended = ended;
        }

        public TimeSpan Duration { get; set; }

        public bool IsRunning
        {
            get { return watch.IsRunning; }
        }

        public TimeSpan Position
        {
            get
            {
                lock (lockObject)
                    return Clamp(position + watch.Elapsed);
            }
            set
            {
                lock (lockObject)
                {
                    var running = IsRunning;
                    Stop();
                    position = Clamp(value);
                    if (running)
                        Run();
                }
            }
        }

        /// <summary>Plays from the position, or from the start once the media has ended.</summary>
        public void Start()
        {
            lock (lockObject)
            {
                if (Duration > TimeSpan.Zero && position >= Duration)
                    position = TimeSpan.Zero;
                Run();
            }
        }

        private void Run()
        {
            watch.Restart();
            if (Duration > TimeSpan.Zero)
                endTimer = new Timer(_ => OnTimer(), null, Duration - position, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            lock (lockObject)
            {
                position = Clamp(position + watch.Elapsed);
                watch.Reset();
                if (endTimer != null)
                {
                    endTimer.Dispose();
                    endTimer = null;
                }
            }
        }

        private void OnTimer()
        {
            lock (lockObject)
            {
                if (!IsRunning)
                    return;
                if (position + watch.Elapsed < Duration)
                {
                    endTimer.Change(Duration - position - watch.Elapsed + TimeSpan.FromMilliseconds(1), Timeout.InfiniteTimeSpan);
                    return;
                }
                Stop();
                position = Duration;
            }
            ended();
        }

        private TimeSpan Clamp(TimeSpan value)
        {
            if (value < TimeSpan.Zero)
                return TimeSpan.Zero;
            return Duration > TimeSpan.Zero && value > Duration ? Duration : value;
        }

        /// <summary>The duration of the media at the source: a web address, or a path in isolated storage.</summary>
        public static TimeSpan ReadDuration(Uri source)
        {
            if (source.IsAbsoluteUri && (source.Scheme == "http" || source.Scheme == "https"))
            {
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, source);
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 4095);
                    return WaveDuration(client.SendAsync(request).Result.Content.ReadAsByteArrayAsync().Result);
                }
            }
            var path = (source.IsAbsoluteUri ? source.AbsolutePath : source.OriginalString).Replace('\\', '/').TrimStart('/');
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = store.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return ReadDuration(file);
        }

        public static TimeSpan ReadDuration(Stream stream)
        {
            var header = new byte[Math.Min(4096, stream.Length)];
            stream.Read(header, 0, header.Length);
            return WaveDuration(header);
        }

        private static TimeSpan WaveDuration(byte[] header)
        {
            if (header.Length < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
                return TimeSpan.Zero;
            int byteRate = 0;
            for (int offset = 12; offset + 8 <= header.Length; )
            {
                var id = Encoding.ASCII.GetString(header, offset, 4);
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

    /// <summary>
    /// This stub only wraps a TimeSpan. Silverlight's Duration also has HasTimeSpan, Automatic and
    /// Forever, and its TimeSpan throws when there is none. Here an unknown length reads as zero.
    /// </summary>
    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; private set; }
    }
}

namespace System.Windows.Controls
{
    /// <summary>
    /// This stub decodes nothing. Only a WAV header yields a length, so other media open with zero
    /// duration and never raise MediaEnded, and no sound or picture comes out.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = new DependencyProperty("Source");
        private readonly MediaClock clock;
        private MediaElementState currentState = MediaElementState.Closed;
        private int openings;

        public MediaElement()
        {
            clock = new MediaClock(() => Dispatcher.BeginInvoke(() =>
            {
                Raise(MediaEnded, new RoutedEventArgs());
                SetState(MediaElementState.Paused);
            }));
            AutoPlay = true;
        }

        public event RoutedEventHandler BufferingProgressChanged;
        public event RoutedEventHandler DownloadProgressChanged;
        public event RoutedEventHandler MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler CurrentStateChanged;

        public bool AutoPlay { get; set; }

        /// <summary>
        /// Here Volume starts at 0 and affects nothing, whereas Silverlight's MediaElement starts
        /// it at 0.5.
        /// </summary>
        public double Volume { get; set; }

        public MediaElementState CurrentState
        {
            get { return currentState; }
        }

        public Duration NaturalDuration
        {
            get { return new Duration(clock.Duration); }
        }

        public TimeSpan Position
        {
            get { return clock.Position; }
            set { clock.Position = value; }
        }

        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        internal override void OnValueChanged(DependencyProperty property)
        {
            // In this stub, setting Source blocks while the header is read, over HTTP for a web
            // address. Silverlight's setter returns at once and opens the media in the background.
            if (property == SourceProperty)
                Open(() => Source == null ? (TimeSpan?)null : MediaClock.ReadDuration(Source));
        }

        /// <summary>Opens the media in the stream, which the phone goes on reading after SetSource has returned.</summary>
        public void SetSource(Stream stream)
        {
            var duration = MediaClock.ReadDuration(stream);
            Open(() => duration, stream);
        }

        private void Open(Func<TimeSpan?> readDuration, Stream stream = null)
        {
            var opening = ++openings;
            clock.Stop();
            clock.Position = TimeSpan.Zero;
            TimeSpan? duration;
            try
            {
                duration = readDuration();
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() => Raise(MediaFailed, new ExceptionRoutedEventArgs(ex)));
                return;
            }
            if (duration == null)
            {
                SetState(MediaElementState.Closed);
                return;
            }
            clock.Duration = duration.Value;
            SetState(MediaElementState.Opening);
            Dispatcher.BeginInvoke(() =>
            {
                if (opening != openings)
                    return;
                if (stream != null && !stream.CanRead)
                {
                    Raise(MediaFailed, new ExceptionRoutedEventArgs(new ObjectDisposedException("stream", "The media's stream was closed while it was opening.")));
                    return;
                }
                Raise(MediaOpened, new RoutedEventArgs());
                if (AutoPlay)
                    Play();
                else if (currentState == MediaElementState.Opening)
                    SetState(MediaElementState.Stopped);
            });
        }

        public void Play()
        {
            if (currentState == MediaElementState.Closed)
                return;
            clock.Start();
            SetState(MediaElementState.Playing);
        }

        public void Pause()
        {
            clock.Stop();
            SetState(MediaElementState.Paused);
        }

        public void Stop()
        {
            clock.Stop();
            clock.Position = TimeSpan.Zero;
            SetState(MediaElementState.Stopped);
        }

        private void SetState(MediaElementState state)
        {
            currentState = state;
            Dispatcher.BeginInvoke(() => Raise(CurrentStateChanged, new RoutedEventArgs()));
        }

        private void Raise(RoutedEventHandler handler, RoutedEventArgs e)
        {
            if (handler != null)
                handler(this, e);
        }

        private void Raise(EventHandler<ExceptionRoutedEventArgs> handler, ExceptionRoutedEventArgs e)
        {
            if (handler != null)
                handler(this, e);
        }
    }
}
