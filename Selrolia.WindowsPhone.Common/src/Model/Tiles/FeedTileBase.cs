/*
 * Holds the navigation URI that both tile kinds share and picks the tile kind from it. Create
 * returns a per-subscription FeedTile when the URI has a subscriptionId query key, and an
 * AllFeedsTile otherwise.
 */
using System;
using Selrolia.WindowsPhone.Extensions;
using Microsoft.Phone.Shell;
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Model.Tiles
{
    public abstract class FeedTileBase
    {
        private Uri navigationUri;

        protected FeedTileBase(Uri navigationUri)
        {
            this.navigationUri = navigationUri;
        }

        public Uri NavigationUri
        {
            get { return navigationUri; }
        }

        public abstract ShellTileData CreateTileData(IEnumerable<FeedUpdateSummary> feeds);

        public static FeedTileBase Create(Uri navigationUri)
        {
            if (navigationUri.GetQueryValues().ContainsKey("subscriptionId"))
            {
                return new FeedTile(navigationUri);
            }
            else
            {
                return new AllFeedsTile(navigationUri);
            }
        }
    }
}
