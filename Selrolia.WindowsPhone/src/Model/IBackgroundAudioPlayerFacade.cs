/*
 * Puts background audio playback behind an interface: a settable position, the current track, a
 * play state with a change event, transport commands and a video-support flag.
 */
using System;
using Microsoft.Phone.BackgroundAudio;

namespace Selrolia.WindowsPhone.Model
{
    public interface IBackgroundAudioPlayerFacade
    {
        TimeSpan Position { get; set; }

        AudioTrack Track { get; }

        event EventHandler PlayStateChanged;

        PlayState PlayerState { get; }

        void Play();

        void Stop();

        void Rewind();

        void FastForward();

        void Close();

        bool SupportsVideo { get; }
    }
}
