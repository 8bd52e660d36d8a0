/*
 * Exposes a BackgroundAudioPlayer through the IBackgroundAudioPlayerFacade contract, sending reads
 * and most commands to Try-prefixed calls on the wrapped player. Each property read asks the
 * player again instead of caching a value. The play-state event is forwarded straight to the
 * player's own event, so subscribers attach to it directly.
 */
using Selrolia.WindowsPhone.Model;
using System;
using Funq;
using Microsoft.Phone.BackgroundAudio;

namespace Selrolia.WindowsPhone.ViewModels
{
    // See IBackgroundAudioPlayerFacade for reasoning and notes for this implementation.

    /// <summary>
    /// Implementation of IBackgroundAudioPlayerFacade to wrap BackgroundAudioPlayer methods with exception
    /// defenses.
    /// </summary>
    public class BackgroundAudioPlayerFacade
        : NotifyBase, IBackgroundAudioPlayerFacade
    {
        /// <summary>
        /// The single player instance that every member delegates to; the constructor sets it and
        /// nothing replaces it.
        /// </summary>
        BackgroundAudioPlayer player;
        
        public BackgroundAudioPlayerFacade(BackgroundAudioPlayer player)
        {
            this.player = player;
        }

        #region IBackgroundAudioPlayerFacade Members

        public AudioTrack Track
        {
            get
            {
                AudioTrack value;
                player.TryGetTrack(out value);
                return value;
            }
        }

        public TimeSpan Position
        {
            get
            {
                TimeSpan value = default(TimeSpan);
                player.TryGetPosition(out value);
                return value;
            }
            set
            {
                player.TrySetPosition(value);
            }
        }

        public PlayState PlayerState
        {
            get
            {
                PlayState value = default(PlayState);
                player.TryGetPlayerState(out value);
                return value;
            }
        }

        public event EventHandler PlayStateChanged
        {
            // Handlers are attached to the player's event itself, so removal must pass the same
            // delegate instance to detach it.
            add { player.PlayStateChanged += value; }
            remove { player.PlayStateChanged -= value; }
        }

        public void Play()
        {
            // Apparently play is a void method
            player.Play();
        }

        public void Stop()
        {
            player.TryStop();
        }

        public void FastForward()
        {
            player.TryFastForward();
        }

        public void Rewind()
        {
            player.TryRewind();
        }

        public void Close()
        {
            // Apparently close is a void method
            player.Close();
        }

        public bool SupportsVideo
        {
            get
            {
                // Only the major OS version is compared: 8.0 gives true, while 7.10 gives false.
                return Environment.OSVersion.Version.Major > 7;
            }
        }

        #endregion
    }
}
