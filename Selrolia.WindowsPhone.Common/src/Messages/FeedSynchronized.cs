/*
 * Message bundling a Subscription, a local and a remote Feed, and collections of added and removed
 * episodes. All five are stored by reference at construction and cannot be reassigned afterwards,
 * though the collections themselves stay mutable through ICollection.
 */
using System.Collections.Generic;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class FeedSynchronized
    {
        public FeedSynchronized(Subscription subscription, Feed localFeed, Feed remoteFeed, ICollection<Episode> episodesAdded, ICollection<Episode> episodesRemoved)
        {
            Subscription = subscription;
            LocalFeed = localFeed;
            RemoteFeed = remoteFeed;
            EpisodesAdded = episodesAdded;
            EpisodesRemoved = episodesRemoved;
        }

        public Subscription Subscription { get; private set; }

        public Feed LocalFeed { get; private set; }

        public Feed RemoteFeed { get; private set; }

        public ICollection<Episode> EpisodesAdded { get; private set; }

        public ICollection<Episode> EpisodesRemoved { get; private set; }
    }
}
