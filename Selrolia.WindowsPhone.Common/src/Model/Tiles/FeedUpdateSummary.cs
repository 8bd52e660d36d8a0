/*
 * Per-feed figures read by the tile classes: Id is matched to a pinned subscription, UnplayedCount
 * is summed and displayed, and LastUpdated orders the cycle images.
 */
using System;

namespace Selrolia.WindowsPhone.Model.Tiles
{
    public class FeedUpdateSummary
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string FirstEpisodeTitle { get; set; }
        public DateTimeOffset FirstEpisodeDate { get; set; }
        public int UnplayedCount { get; set; }
        public Uri ImageUri { get; set; }
        public DateTimeOffset LastUpdated { get; set; }
    }
}
