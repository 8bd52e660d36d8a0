/*
 * Encodes a track's episode, feed and media type into a tag string and parses such tags back.
 * ToString writes query-string form, while the constructor accepts either that form or a bare
 * Guid. Any key that is missing or cannot be parsed keeps its default: Guid.Empty for the episode,
 * null for the feed, and the default MediaType.
 */
using System;
using System.Linq;
using System.Text;
using Selrolia.WindowsPhone.Extensions;

namespace Selrolia.WindowsPhone.Model
{
    public class TrackData
    {
        /// <summary>
        /// These keys are shared by the parser and ToString, so changing one side breaks
        /// round-tripping.
        /// </summary>
        private const string EpisodeIdTagKey = "episodeid";
        private const string FeedIdTagKey = "feedid";
        private const string MediaTypeTagKey = "mediatype";
        private readonly Guid episodeId;
        private readonly Guid? feedId;
        private readonly MediaType mediaType;

        private TrackData(Guid feedId, Guid episodeId, MediaType mediaType)
        {
            this.feedId = feedId;
            this.episodeId = episodeId;
            this.mediaType = mediaType;
        }

        /// <summary>
        /// A null or empty tag leaves every field at its default, so IsEpisode is false.
        /// </summary>
        public TrackData(string tag)
        {
            if (!string.IsNullOrEmpty(tag))
            {
                // Any tag containing '=' is parsed as a query string.
                if (tag.Contains('='))
                {
                    var queryString = tag.ParseQueryString();
                    if (queryString.ContainsKey(EpisodeIdTagKey))
                    {
                        // If parsing fails, episodeId stays Guid.Empty.
                        Guid.TryParse(queryString[EpisodeIdTagKey], out episodeId);
                    }

                    Guid feedGuid;
                    if (queryString.ContainsKey(FeedIdTagKey) && Guid.TryParse(queryString[FeedIdTagKey], out feedGuid))
                    {
                        this.feedId = feedGuid;
                    }

                    if (queryString.ContainsKey(MediaTypeTagKey))
                    {
                        // The comparison is case-sensitive, so "audio" gives Audio while "AUDIO"
                        // or any other value gives Video.
                        this.mediaType = queryString[MediaTypeTagKey] == "audio" ? MediaType.Audio : MediaType.Video;
                    }
                }
                else
                {
                    // Track episodes by their ID. We don't know the MediaType at this
                    // point though, so this becomes a MediaType.Audio Guid.Empty becomes the track ID for a non-episode track.
                    Guid.TryParse(tag, out episodeId);
                }
            }
        }

        public MediaType MediaType { get { return mediaType; } }
        public Guid? FeedId { get { return this.feedId; } }
        public Guid EpisodeId { get { return episodeId; } }
        /// <summary>
        /// Guid.Empty marks a non-episode track.
        /// </summary>
        public bool IsEpisode { get { return episodeId != Guid.Empty; } }

        public static TrackData FromEpisode(Episode episode)
        {
            return new TrackData(episode.Feed.SubscriptionId, episode.Id, episode.MediaType);
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // With no feed, the output is "episodeid=" plus 32 hex digits, then "&mediatype=" plus
            // the lowercased enum name, for example "&mediatype=audio".
            builder.AppendFormat("{0}={1}", EpisodeIdTagKey, Uri.EscapeDataString(episodeId.ToString("N")));
            if (feedId != null)
            {
                builder.AppendFormat("&{0}={1}", FeedIdTagKey, Uri.EscapeDataString(feedId.Value.ToString("N")));
            }

            builder.AppendFormat("&{0}={1}", MediaTypeTagKey, this.mediaType.ToString("G").ToLowerInvariant());
            return builder.ToString();
        }

    }
}
