/*
 * A shared VideoPlayer, exposed through Instance, wraps a MediaElement and turns its state changes
 * into a simpler PlayState raised through PlayStateChanged. It keeps the current track, a position
 * and a pending play request even while no element is attached. Attach hooks the element's events
 * and, if a track is already set, loads its source and position again; Detach unhooks them.
 * Absolute URIs go straight to the element, while relative ones are opened as isolated storage
 * files and kept open in sourceStream until the source changes or Close runs.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.BackgroundAudio;


namespace Selrolia.WindowsPhone.Model
{
    public class VideoPlayer
    {
        private static readonly VideoPlayer instance = new VideoPlayer();
        private MediaElement mediaElement;
        /// <summary>
        /// Backing delegate for the explicit PlayStateChanged event; the accessors combine and
        /// remove handlers with Delegate.Combine and Delegate.Remove.
        /// </summary>
        private EventHandler playStateChanged;
        /// <summary>
        /// Position to use while no element is attached or the element is Closed; Pause refreshes
        /// it from the element, and MediaOpened seeks to it when it is non-zero.
        /// </summary>
        private TimeSpan position;
        /// <summary>
        /// Set by Play when no element is attached, and used up once in MediaOpened to start
        /// playback.
        /// </summary>
        private bool playWhenOpened;
        private VideoTrack videoTrack;
        private System.IO.Stream sourceStream;

        public event EventHandler PlayStateChanged
        {
            add { playStateChanged = (EventHandler)Delegate.Combine(playStateChanged, value); }
            remove { playStateChanged = (EventHandler)Delegate.Remove(playStateChanged, value); }
        }

        public PlayState PlayerState { get; private set; }

        /// <summary>
        /// Fires only on a real change, so setting Paused twice raises one event; the handler is
        /// copied to a local so an unsubscribe between the null check and the call cannot leave it
        /// null.
        /// </summary>
        protected void OnPlayStateChanged(PlayState playState)
        {
            if (PlayerState != playState)
            {
                PlayerState = playState;

                var handler = playStateChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// All six events are hooked before the source is set, so MediaOpened is heard; the saved
        /// position is written here and applied again by MediaOpened once the media has loaded.
        /// </summary>
        public void Attach(MediaElement mediaElement)
        {
            this.mediaElement = mediaElement;
            this.mediaElement.BufferingProgressChanged += mediaElement_BufferingProgressChanged;
            this.mediaElement.DownloadProgressChanged += mediaElement_DownloadProgressChanged;
            this.mediaElement.MediaEnded += mediaElement_MediaEnded;
            this.mediaElement.MediaFailed += mediaElement_MediaFailed;
            this.mediaElement.MediaOpened += mediaElement_MediaOpened;
            mediaElement.CurrentStateChanged += mediaElement_CurrentStateChanged;

            if (videoTrack != null)
            {
                mediaElement.Volume = Volume;
                SetSource(videoTrack.Source);
                Position = position;
            }

        }

        /// <summary>
        /// The old stream is closed first so the previous file is released before a new one is
        /// opened.
        /// </summary>
        private void SetSource(Uri uri)
        {
            CloseSourceStream();
            if (uri.IsAbsoluteUri)
            {
                mediaElement.Source = uri;
            }
            else
            {
                // Backslashes become forward slashes before the isolated storage lookup, for
                // example "shows\ep1.mp4" becomes "shows/ep1.mp4".
                var path = uri.OriginalString.Replace('\\', '/');
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Only the store is disposed by the using block; the stream lives on in
                    // sourceStream because the element reads it while playing.
                    sourceStream = store.OpenFile(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    mediaElement.SetSource(sourceStream);
                }
            }
        }

        /// <summary>
        /// The media element reads a stream source while it plays, so the stream stays open until the source changes.
        /// </summary>
        private void CloseSourceStream()
        {
            if (sourceStream != null)
            {
                sourceStream.Dispose();
                sourceStream = null;
            }
        }

        /// <summary>
        /// Releases the element's source and the file stream but keeps the track and position
        /// fields, so a later Attach or Track assignment can load them again.
        /// </summary>
        public void Close()
        {
            if (mediaElement != null)
            {
                mediaElement.ClearValue(MediaElement.SourceProperty);
            }
            CloseSourceStream();
        }

        /// <summary>
        /// Unhooks the element passed in rather than the field; after this, Play only records a
        /// pending request.
        /// </summary>
        public void Detach(MediaElement mediaElement)
        {
            mediaElement.BufferingProgressChanged -= mediaElement_BufferingProgressChanged;
            mediaElement.DownloadProgressChanged -= mediaElement_DownloadProgressChanged;
            mediaElement.MediaEnded -= mediaElement_MediaEnded;
            mediaElement.MediaFailed -= mediaElement_MediaFailed;
            mediaElement.MediaOpened -= mediaElement_MediaOpened;
            mediaElement.CurrentStateChanged -= mediaElement_CurrentStateChanged;


            this.mediaElement = null;
        }


        private void mediaElement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // Error is cleared on every state change, so it only describes the latest failure
            // until the element moves on.
            Error = null;

            // States not listed here, such as Opening or Closed, leave PlayerState unchanged and
            // raise nothing.
            switch (mediaElement.CurrentState)
            {
                case System.Windows.Media.MediaElementState.Buffering:
                    OnPlayStateChanged(PlayState.BufferingStarted);
                    break;
                case System.Windows.Media.MediaElementState.Playing:
                    OnPlayStateChanged(PlayState.Playing);
                    break;
                case System.Windows.Media.MediaElementState.Paused:
                    OnPlayStateChanged(PlayState.Paused);
                    break;
                case System.Windows.Media.MediaElementState.Stopped:
                    OnPlayStateChanged(PlayState.Stopped);
                    break;
            }
        }

        public void Stop()
        {
            if (mediaElement != null)
            {
                mediaElement.Stop();
            }
            OnPlayStateChanged(PlayState.Stopped);
        }

        public void Pause()
        {
            if (mediaElement != null)
            {
                // The element's position is copied into the field before pausing, so Position
                // still reports it after the element is closed.
                position = mediaElement.Position;
                mediaElement.Pause();
            }
            OnPlayStateChanged(PlayState.Paused);
        }

        /// <summary>
        /// Records the real duration on the track, restores a saved non-zero position, reports
        /// BufferingStarted and then starts any deferred Play exactly once.
        /// </summary>
        private void mediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            videoTrack.Duration = mediaElement.NaturalDuration.TimeSpan;

            if (position != TimeSpan.Zero)
            {
                mediaElement.Position = position;
            }

            OnPlayStateChanged(PlayState.BufferingStarted);

            if (playWhenOpened)
            {
                playWhenOpened = false;
                mediaElement.Play();
            }
        }

        private void mediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // The exception is kept in Error so listeners on the Error state, such as the
            // controller's start waiter, can read it.
            Error = e.ErrorException;
            OnPlayStateChanged(PlayState.Error);
        }

        private void mediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            OnPlayStateChanged(PlayState.TrackEnded);
        }

        private void mediaElement_DownloadProgressChanged(object sender, RoutedEventArgs e)
        {
        }

        private void mediaElement_BufferingProgressChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Assigning the same track again reloads its source; without an element the track is only
        /// stored and loaded later by Attach.
        /// </summary>
        public VideoTrack Track
        {
            get { return videoTrack; }
            set
            {
                videoTrack = value;

                if (mediaElement != null)
                {
                    // Resetting to Unknown makes the next state of the new source count as a
                    // change and raise the event.
                    OnPlayStateChanged(PlayState.Unknown);
                    if (value == null)
                    {
                        mediaElement.Source = null;
                        CloseSourceStream();
                    }
                    else
                    {
                        SetSource(value.Source);
                    }
                }
            }
        }

        public TimeSpan Position
        {
            get
            {
                // Reports the live element position, falling back to the field when no element is
                // attached or the element is Closed.
                if (mediaElement != null && mediaElement.CurrentState != System.Windows.Media.MediaElementState.Closed)
                {
                    return mediaElement.Position;
                }
                else
                {
                    return position;
                }
            }
            set
            {
                if (mediaElement != null)
                {
                    // Whether the player was paused is captured before seeking, and the element is
                    // paused again afterwards so a seek keeps a paused player paused.
                    var isPaused = PlayerState == PlayState.Paused;

                    mediaElement.Position = value;

                    if (isPaused)
                    {
                        mediaElement.Pause();
                    }
                }

                position = value;
            }
        }

        public static VideoPlayer Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Volume is only pushed to the element in Attach.
        /// </summary>
        public double Volume { get; set; }

        /// <summary>
        /// Without an element, PlayerState is set directly and no event is raised; MediaOpened
        /// starts playback later through playWhenOpened.
        /// </summary>
        public void Play()
        {
            if (mediaElement != null)
            {
                mediaElement.Play();
            }
            else
            {
                playWhenOpened = true;
                PlayerState = PlayState.BufferingStarted;
            }
        }

        public void Rewind()
        {
        }

        public void FastForward()
        {
        }

        /// <summary>
        /// Set in MediaFailed and cleared on every element state change.
        /// </summary>
        public Exception Error { get; set; }
    }
}
