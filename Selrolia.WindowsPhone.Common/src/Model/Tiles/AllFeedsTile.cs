/*
 * Builds the tile data for the app-wide tile: it totals unplayed counts across all feeds and
 * collects images of feeds that have unplayed episodes. CreateTileData builds an image list of
 * fixed length and passes it to CreateShellTileData. When IsCycleTile is true, CreateShellTileData
 * creates CycleTileData through reflection and sets its properties by name. Otherwise it builds a
 * StandardTileData that shows one image on the back. IsCycleTile requires both a high enough OS
 * version and a "cycle" query key in the navigation URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selrolia.WindowsPhone.Extensions;
using System.Reflection;
using Microsoft.Phone.Shell;

namespace Selrolia.WindowsPhone.Model.Tiles
{
    public class AllFeedsTile : FeedTileBase
    {
        private readonly Uri DefaultImage = new Uri("icontile-cycle.png", UriKind.Relative);
        private static readonly Uri BaseNavigationUri = new Uri("/", UriKind.Relative);
        /// <summary>
        /// The image list always ends up with exactly this many entries. One slot is taken by the
        /// leading default image, so at most eight feed images appear.
        /// </summary>
        private const int MaxCycleImages = 9;

        private static Version TargetedVersion = new Version(7, 10, 8858);

        public AllFeedsTile(Uri navigationUri) : base(navigationUri)
        {
        }

        public override ShellTileData CreateTileData(IEnumerable<FeedUpdateSummary> feeds)
        {
            var totalUnplayedCount = feeds.Sum(x => x.UnplayedCount);

            // Feeds that were updated most recently come first. Example: three feeds with unplayed
            // episodes give three images. One image is inserted in front to make four, and five
            // padding entries follow to make nine.
            var images = feeds.Where(x => x.UnplayedCount > 0)
                .OrderByDescending(f => f.LastUpdated)
                .Take(MaxCycleImages - 1)
                .Select(f => f.ImageUri)
                .ToList();

            if (images.Count > 0)
            {
                images.Insert(0, DefaultImage);
            }
            else
            {
                images.Insert(0, new Uri("icontile-nocycle.png", UriKind.Relative));
            }

            // The count passed to Range is never negative, because Take keeps at most eight images
            // and exactly one more is inserted.
            images.AddRange(Enumerable.Range(0, MaxCycleImages - images.Count).Select(_ => new Uri("", UriKind.Relative)));

            return CreateShellTileData(totalUnplayedCount, DefaultImage, images);
        }

        private ShellTileData CreateShellTileData(int totalUnplayedCount, Uri smallImageUri, IEnumerable<Uri> imageUris)
        {
            if (IsCycleTile)
            {
                // CycleTileData is found by name and filled through SetProperty, so the type is
                // only reached at runtime on systems that pass the version check.
                var type = Type.GetType("Microsoft.Phone.Shell.CycleTileData, Microsoft.Phone");
                var instance = type.GetConstructor(new Type[0]).Invoke(null);
                SetProperty(instance, "Count", totalUnplayedCount);
                SetProperty(instance, "SmallBackgroundImage", new Uri("icon336.png", UriKind.Relative));
                SetProperty(instance, "CycleImages", imageUris);
                SetProperty(instance, "Title", "Podcaster");
                return (ShellTileData) instance;
            }
            else
            {

                var data = new StandardTileData
                {
                    Count = totalUnplayedCount,
                    BackBackgroundImage = imageUris.Skip(1).FirstOrDefault() ?? new Uri("", UriKind.Relative),
                    Title = "Podcaster"
                };

                return data;
            }
        }

        private static void SetProperty(object instance, string name, object value)
        {
            // If the property name is absent, GetProperty returns null and this line throws.
            MethodInfo setter = instance.GetType().GetProperty(name).GetSetMethod();
            setter.Invoke(instance, new object[] { value });
        }

        public static bool MatchesUri(Uri navigationUri)
        {
            // AbsolutePath excludes the query, so any root-path URI matches, whatever query keys
            // (such as "cycle") it carries.
            return navigationUri.ForceAbsolute().AbsolutePath == BaseNavigationUri.ForceAbsolute().AbsolutePath;
        }

        public static bool SupportsCycleTiles
        {
            get { return Environment.OSVersion.Version >= TargetedVersion; }
        }

        public bool IsCycleTile
        {
            get
            {
                return SupportsCycleTiles && NavigationUri.GetQueryValues().ContainsKey("cycle");
            }
        }
    }
}
