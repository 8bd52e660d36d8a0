/*
 * Fetches a feed and returns it parsed, keeping at most maxEpisodeCount episodes.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public interface IFeedLoader
    {
        Task<Feed> LoadFeed(Feed feed, int maxEpisodeCount);
        /// <summary>
        /// Loads from a bare address, with an optional credential, when no Feed object exists yet.
        /// </summary>
        Task<Feed> LoadFeed(Uri feedUri, NetworkCredential credential, int maxEpisodeCount);
    }
}
