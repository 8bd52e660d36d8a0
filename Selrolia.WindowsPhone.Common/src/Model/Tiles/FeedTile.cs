/*
 * Builds the tile data for a tile pinned to one subscription, whose GUID is read from the
 * subscriptionId query value during construction. CreateTileData finds that subscription among the
 * summaries and fills in both the front and the back of a StandardTileData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selrolia.WindowsPhone.Extensions;
using Microsoft.Phone.Shell;

namespace Selrolia.WindowsPhone.Model.Tiles
{
    public class FeedTile : FeedTileBase
    {
        private readonly Uri DefaultImage = new Uri("icontile-cycle.png", UriKind.Relative);
        private const int MaxCycleImages = 9;
        private readonly Guid subscriptionId;

        public FeedTile(Uri navigationUri) : base(navigationUri)
        {
            // new Guid throws FormatException when the query value is not a valid GUID string.
            subscriptionId = new Guid(navigationUri.GetQueryValues()["subscriptionId"]);
        }

        public override ShellTileData CreateTileData(IEnumerable<FeedUpdateSummary> feeds)
        {
            var feed = feeds.FirstOrDefault(x => x.Id == subscriptionId);
            if (feed == null)
            {
                // Returns null when the pinned subscription is not among the given summaries.
                return null;
            }

            var data = new StandardTileData
            {
                Title = "",
                Count = feed.UnplayedCount,
                BackgroundImage = feed.ImageUri,
            };

            if (feed.UnplayedCount > 0)
            {
                data.BackContent = feed.FirstEpisodeTitle;
                // "d" formats the date with the current culture's short date pattern.
                data.BackTitle = feed.FirstEpisodeDate.ToString("d");

            }
            else
            {
                // Empty strings are used instead of leaving the properties unset. This way an
                // update replaces back text left over from when episodes were unplayed.
                data.BackContent = "";
                data.BackTitle = "";
            }

            return data;
        }
    }
}
