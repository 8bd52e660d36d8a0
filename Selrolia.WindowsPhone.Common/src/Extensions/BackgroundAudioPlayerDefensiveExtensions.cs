/*
 * Wraps BackgroundAudioPlayer members so that a failing call returns false and sets a default out
 * value (null track, TimeSpan.Zero, PlayState.Unknown) instead of throwing. Callers check the bool
 * before using the out value.
 */
using System;

namespace Microsoft.Phone.BackgroundAudio
{
	public static class BackgroundAudioPlayerDefensiveExtensions
	{
		public static void TrySetTrack(this BackgroundAudioPlayer source, AudioTrack track)
		{
			try
			{
				source.Track = track;
			}
			// like when the player becomes invalid and we need to reapply the track after close
			catch (Exception)
			{
				// The player is closed and the track is set once more; if this retry throws, the
				// exception reaches the caller.
				source.Close();
				source.Track = track;
			}

		}

		public static bool TryGetTrack(this BackgroundAudioPlayer source, out AudioTrack track)
		{
			try
			{
				track = source.Track;
				return true;
			}
			catch (Exception)
			{
				track = null;
				return false;
			}			
		}

		public static bool TryGetPosition(this BackgroundAudioPlayer source, out TimeSpan position)
		{
			try
			{
				position = source.Position;
				return true;
			}
			catch (Exception)
			{
				position = TimeSpan.Zero;
				return false;
			}
		}

		public static bool TrySetPosition(this BackgroundAudioPlayer source, TimeSpan position)
		{
			try
			{
				source.Position = position;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool TryGetPlayerState(this BackgroundAudioPlayer source, out PlayState playState)
		{
			try
			{
				playState = source.PlayerState;
				return true;
			}
			catch (Exception)
			{
				playState = PlayState.Unknown;
				return false;
			}			
		}

		/// <summary>
		/// Unlike TryRewind and TryStop below, this catches every exception type.
		/// </summary>
		public static bool TryFastForward(this BackgroundAudioPlayer source)
		{
			try
			{
				source.FastForward();
				return true;
			}
			catch (Exception)
			{
				return false;
			}			
		}

		/// <summary>
		/// Only InvalidOperationException is turned into false here and in TryStop; any other
		/// exception still propagates.
		/// </summary>
		public static bool TryRewind(this BackgroundAudioPlayer source)
		{
			try
			{
				source.Rewind();
				return true;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}

		public static bool TryStop(this BackgroundAudioPlayer source)
		{
			try
			{
				source.Stop();
				return true;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}
	}
}
