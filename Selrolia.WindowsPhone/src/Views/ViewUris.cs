/*
 * Builds the relative page URIs used to navigate between views; some are fixed and some carry
 * query parameters. Each member creates a new Uri on every call.
 */
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.ViewModels;
using System;

namespace Selrolia.WindowsPhone.Views
{
    public class ViewUris
    {
        public static Uri FeedDetails(Uri feed)
        {
            return new Uri("/Views/FeedDetails.xaml?feed=" + Uri.EscapeDataString(feed.AbsoluteUri), UriKind.Relative);
        }

        public static Uri FeedDetails(Guid subscriptionId)
        {
            // Format N gives 32 hex digits with no hyphens, which escaping leaves unchanged.
            return new Uri("/Views/FeedDetails.xaml?subscriptionId=" + Uri.EscapeDataString(subscriptionId.ToString("N")), UriKind.Relative);
        }

        /// <summary>
        /// The query is appended verbatim, so callers supply the leading '?': "?x=1" yields
        /// /Views/NowPlaying.xaml?x=1, and null yields the bare page.
        /// </summary>
        public static Uri NowPlaying(string query = null)
        {
            var target = "/Views/NowPlaying.xaml";

            if (query != null)
            {
                target += query;
            }

            return new Uri(target, UriKind.Relative);
        }

        /// <summary>
        /// Follows the same rule as NowPlaying, but for the video page.
        /// </summary>
        public static Uri NowPlayingVideo(string query = null)
        {
            var target = "/Views/NowPlayingVideo.xaml";

            if (query != null)
            {
                target += query;
            }

            return new Uri(target, UriKind.Relative);
        }

        public static Uri OpenFeed 
        {
            get { return new Uri("/Views/OpenFeed.xaml", UriKind.Relative); }
        }

        /// <summary>
        /// Targets the same page as OpenFeed and adds the subscription id; EscapeUriString leaves
        /// an N-format Guid unchanged.
        /// </summary>
        public static Uri EditSubscriptionSettings(Guid subscriptionId)
        {
            return new Uri("/Views/OpenFeed.xaml?subscriptionId=" + Uri.EscapeUriString(subscriptionId.ToString("N")), UriKind.Relative);
        }

        public static Uri EpisodeDetails
        {
            get { return new Uri("/Views/EpisodeDetails.xaml", UriKind.Relative); }
        }

        public static Uri Downloads
        {
            get { return new Uri("/Views/Downloads.xaml", UriKind.Relative); }
        }

        public static Uri Settings
        {
            get { return new Uri("/Views/Settings.xaml", UriKind.Relative); }
        }

        public static Uri ViewAgentLog
        {
            get { return new Uri("/Views/ViewAgentLog.xaml", UriKind.Relative); }
        }

        public static Uri DataUsage
        {
            get { return new Uri("/Views/DataUsage.xaml", UriKind.Relative); }
        }

        /// <summary>
        /// The FeedDetails page with no query, unlike the two FeedDetails overloads.
        /// </summary>
        public static Uri FeedDetailsBase
        {
            get { return new Uri("/Views/FeedDetails.xaml", UriKind.Relative); }
        }

        public static Uri Store
        {
            get { return new Uri("/Views/Store.xaml", UriKind.Relative); }
        }

        public static Uri StoreSearch(StoreSearchMode mode)
        {
            // The enum formats as its name; for example, Feed gives ?mode=Feed.
            var target = string.Format("/Views/StoreSearch.xaml?mode={0}", mode);
            return new Uri(target, UriKind.Relative);			
        }

        public static Uri StoreCategory
        {
            get { return new Uri("/Views/StoreCategoryFeeds.xaml", UriKind.Relative); }
        }

        public static Uri SubscriptionList
        {
            get { return new Uri("/Views/SubscriptionList.xaml", UriKind.Relative); }
        }
    }
}
