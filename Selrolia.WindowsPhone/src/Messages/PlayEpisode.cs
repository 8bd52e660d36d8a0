/*
 * A message to play either an episode of a feed or a track, with a media type, a start position
 * and whether to navigate. The episode constructor copies the episode's media type and playback
 * position when the message is made, so a null episode throws there. The track constructor leaves
 * Episode and Feed null, and the episode constructor leaves TrackData null.
 */
using System;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class PlayEpisode
    {
        public PlayEpisode(Episode episode, Feed feed, bool navigate = true)
        {
            Episode = episode;
            Feed = feed;
            PlayAsMediaType = episode.MediaType;
            PlaybackPosition = episode.PlaybackPosition;
            Navigate = navigate;
        }

        public PlayEpisode(TrackData trackData, MediaType mediaType, TimeSpan position, bool navigate)
        {
            TrackData = trackData;
            PlayAsMediaType = mediaType;
            PlaybackPosition = position;
            Navigate = navigate;
        }

        public Episode Episode { get; private set; }

        public Feed Feed { get; private set; }

        public TrackData TrackData { get; private set; }

        public MediaType PlayAsMediaType { get; private set; }

        public TimeSpan PlaybackPosition { get; private set; }

        public bool Navigate { get; private set; }
    }
}
