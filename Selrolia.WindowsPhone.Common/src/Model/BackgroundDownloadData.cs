/*
 * Packs an episode id and an optional feed id into a tag string and reads them back. ToString
 * writes "episodeid=…" and, when a feed id exists, "&feedid=…", with each Guid as 32 hex digits.
 * The string constructor accepts that query form, split by UriExtensions.ParseQueryString, or a
 * bare Guid string.
 */
using System;
using System.Linq;
using System.Text;
using Selrolia.WindowsPhone.Extensions;

namespace Selrolia.WindowsPhone.Model
{
    public class BackgroundDownloadData
    {
        private const string EpisodeIdTagKey = "episodeid";
        private const string FeedIdTagKey = "feedid";

        private Guid? feedId;
        private Guid episodeId;

        public BackgroundDownloadData(Guid feedId, Guid episodeId)
        {
            this.feedId = feedId;
            this.episodeId = episodeId;
        }

        /// <summary>
        /// Failed Guid parses are not errors: a null or empty tag, a missing key or an unparseable
        /// value leaves EpisodeId as Guid.Empty and FeedId as null.
        /// </summary>
        public BackgroundDownloadData(string tag)
        {
            if (string.IsNullOrEmpty(tag))
                return;

            // A tag without "=" is treated as a bare episode Guid, which keeps tags that hold only
            // a Guid readable.
            if (tag.Contains('='))
            {
                var values = UriExtensions.ParseQueryString(tag);

                if (values.ContainsKey(EpisodeIdTagKey))
                    Guid.TryParse(values[EpisodeIdTagKey], out episodeId);

                Guid parsedFeedId;
                if (values.ContainsKey(FeedIdTagKey) && Guid.TryParse(values[FeedIdTagKey], out parsedFeedId))
                    feedId = parsedFeedId;
            }
            else
            {
                Guid.TryParse(tag, out episodeId);
            }
        }

        public Guid? FeedId
        {
            get { return feedId; }
        }

        public Guid EpisodeId
        {
            get { return episodeId; }
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // The "N" format has only hex digits, with no hyphens or braces, so escaping leaves it
            // unchanged.
            builder.AppendFormat("{0}={1}", EpisodeIdTagKey, Uri.EscapeDataString(episodeId.ToString("N")));

            if (feedId.HasValue)
                builder.AppendFormat("&{0}={1}", FeedIdTagKey, Uri.EscapeDataString(feedId.Value.ToString("N")));

            return builder.ToString();
        }
    }
}
