/*
 * Builds a Feed from RSS XML once CanParse has seen the rss root element at the reader's current
 * node. Channel fields each prefer one element and fall back to another, and the channel image
 * doubles as the thumbnail. An item becomes an Episode only when it has an enclosure with an
 * absolute URL. Episodes are sorted newest first and optionally capped. The feed counts as video
 * only when every kept episode is video.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Infrastructure;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// Reads an RSS 2.0 podcast feed with the iTunes extensions.
    /// </summary>
    public class RssFeedParser : IXmlFeedParserStrategy
    {
        private static readonly XNamespace ITunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";

        public bool CanParse(XmlReader reader)
        {
            // Only the current node is checked, so the reader must already be positioned on the
            // root element. The element's namespace is not checked.
            return reader.NodeType == XmlNodeType.Element && reader.LocalName == "rss";
        }

        public Feed Parse(XmlReader reader, int maxEpisodeCount)
        {
            // Loads the whole document into memory. An rss root without a channel child is
            // reported as a format failure with no inner exception.
            var channel = XElement.Load(reader).Element("channel");
            if (channel == null)
                throw new FeedLoadException(FeedLoadExceptionReason.Format, null);

            var feed = new Feed
            {
                Title = channel.Element("title").ValueOrDefault(),
                Author = channel.Element(ITunes + "author").ValueOrDefault() ?? channel.Element("managingEditor").ValueOrDefault(),
                Description = TextUtility.StripHtml(channel.Element("description").ValueOrDefault() ?? channel.Element(ITunes + "summary").ValueOrDefault()),
                ImageUri = ParseUri((string)channel.Elements(ITunes + "image").Attributes("href").FirstOrDefault() ?? channel.Elements("image").Elements("url").FirstOrDefault().ValueOrDefault()),
            };
            // The thumbnail uses the same URI as the full image.
            feed.ThumbnailImageUri = feed.ImageUri;

            // Items without a usable enclosure come back as null and are dropped before sorting.
            var episodes = channel.Elements("item")
                .Select(item => ParseEpisode(item, feed))
                .Where(episode => episode != null)
                .OrderByDescending(episode => episode.Date)
                .ToList();
            // A maxEpisodeCount of zero or less keeps every episode. A count of 5 keeps the five
            // newest by date.
            if (maxEpisodeCount > 0)
                episodes = episodes.Take(maxEpisodeCount).ToList();

            feed.Episodes.AddRange(episodes);
            // A feed with no episodes is audio, and a single audio episode among videos also makes
            // it audio.
            feed.MediaType = episodes.Count > 0 && episodes.All(e => e.MediaType == MediaType.Video) ? MediaType.Video : MediaType.Audio;
            return feed;
        }

        private static Episode ParseEpisode(XElement item, Feed feed)
        {
            var enclosure = item.Element("enclosure");
            var uri = enclosure == null ? null : ParseUri((string)enclosure.Attribute("url"));
            // ParseUri returns only absolute URIs or null, so a missing enclosure, missing url or
            // unparsable url skips the item.
            if (uri == null || !uri.IsAbsoluteUri)
                return null;

            var episode = new Episode(feed)
            {
                Title = item.Element("title").ValueOrDefault(),
                Description = TextUtility.StripHtml(item.Element("description").ValueOrDefault() ?? item.Element(ITunes + "summary").ValueOrDefault()),
                Uri = uri,
                FileExtension = Path.GetExtension(uri.AbsolutePath),
                Duration = ParseDuration(item.Element(ITunes + "duration").ValueOrDefault()),
            };

            long length;
            // A missing or non-integer length leaves SizeInBytes at its default.
            if (long.TryParse((string)enclosure.Attribute("length"), NumberStyles.Integer, CultureInfo.InvariantCulture, out length))
                episode.SizeInBytes = length;

            var type = (string)enclosure.Attribute("type") ?? string.Empty;
            // Any type starting with video, in any letter case, marks the episode as video. A
            // missing type means audio.
            episode.MediaType = type.StartsWith("video", StringComparison.OrdinalIgnoreCase) ? MediaType.Video : MediaType.Audio;

            DateTimeOffset date;
            var pubDate = (item.Element("pubDate").ValueOrDefault() ?? string.Empty).Trim();
            // The RFC 822 form is tried first, then a culture-invariant general parse. If both
            // fail, Date keeps its default.
            if (Rfc822DateTimeOffset.TryParse(pubDate, out date) || DateTimeOffset.TryParse(pubDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                episode.Date = date;

            return episode;
        }

        /// <summary>Reads itunes:duration, given as seconds, MM:SS or HH:MM:SS.</summary>
        private static TimeSpan ParseDuration(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return TimeSpan.Zero;

            var seconds = 0d;
            // Each colon shifts the running total up by sixty: 1:02:03 gives (1*60+2)*60+3 = 3723
            // seconds, 45:30 gives 2730, and 90 gives 90.
            foreach (var part in value.Trim().Split(':'))
            {
                double number;
                // Any part that is not a number, such as the empty middle part of 1::30, makes the
                // whole duration zero.
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    return TimeSpan.Zero;
                seconds = seconds * 60 + number;
            }
            return TimeSpan.FromSeconds(seconds);
        }

        private static Uri ParseUri(string value)
        {
            Uri uri;
            // Null or whitespace-only input trims to empty and fails, so the result is null rather
            // than an exception.
            return Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out uri) ? uri : null;
        }
    }
}
