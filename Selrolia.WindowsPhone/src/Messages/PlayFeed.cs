/*
 * A message pairing a subscription's Guid with an EpisodeSelection, both set by the constructor
 * and read-only to everyone else.
 */
using System;

namespace Selrolia.WindowsPhone.Messages
{
    public class PlayFeed
    {
        public PlayFeed(Guid subscriptionId, EpisodeSelection episodeSelection)
        {
            SubscriptionId = subscriptionId;
            EpisodeSelection = episodeSelection;
        }

        public Guid SubscriptionId { get; private set; }

        public EpisodeSelection EpisodeSelection { get; private set; }
    }
}
