/*
 * Serialises a snapshot of a subscription's cached episodes with protobuf-net. It holds the total
 * and unplayed counts, the newest episode's title and date, and when the snapshot was last
 * modified.
 */
using System;
using ProtoBuf;

namespace Selrolia.WindowsPhone.Model
{
    [ProtoContract]
    public class SubscriptionCacheSummary
    {
        [ProtoMember(1)]
        public int EpisodeCount { get; set; }

        [ProtoMember(2)]
        public int UnplayedEpisodeCount { get; set; }

        [ProtoMember(3)]
        public string LatestEpisodeTitle { get; set; }

        [ProtoMember(4)]
        public DateTimeOffset LatestEpisodeDate { get; set; }

        [ProtoMember(5)]
        public DateTimeOffset LastModified { get; set; }
    }
}
