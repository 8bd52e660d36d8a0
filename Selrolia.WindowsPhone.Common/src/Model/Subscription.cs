/*
 * Stores one podcast subscription, keyed by Guid, and serialises it with protobuf-net through
 * numbered members. It holds the feed source, the sync count, the sort direction, the media type,
 * metadata, credentials and a cache summary. Episodes are ordered by date either as a LINQ
 * sequence or through IComparer, both following NewestFirst.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Selrolia.WindowsPhone.ViewModels;
using ProtoBuf;

namespace Selrolia.WindowsPhone.Model
{
    [ProtoContract]
    public class Subscription : NotifyBase, IComparer<Episode>, IFeedDescriptor
    {
        private SubscriptionCacheSummary cacheSummary;

        /// <summary>
        /// Each new instance gets a fresh Guid, which a deserialised value then replaces.
        /// </summary>
        public Subscription()
        {
            this.Guid = System.Guid.NewGuid();
        }

        public Subscription(Uri source)
        {
            this.Guid = System.Guid.NewGuid();
            this.Source = source;
        }

        [ProtoMember(1)]
        public Guid Guid { get; set; }

        [ProtoMember(2)]
        public Uri Source { get; set; }
		
        [ProtoMember(3)]
        public short SynchronizedEpisodeCount { get; set; }

        [ProtoMember(4)]
        public bool NewestFirst { get; set; }

        /// <summary>
        /// Because of DefaultValue, protobuf-net leaves this field out of the stream whenever it
        /// equals Audio.
        /// </summary>
        [ProtoMember(5, IsRequired = false)]
        [DefaultValue(MediaType.Audio)]
        public MediaType MediaType { get; set; }


        [ProtoMember(6, IsRequired = false)]
        public string Title { get; set; }

        [ProtoMember(7, IsRequired = false)]
        public string Author { get; set; }

        [ProtoMember(8, IsRequired = false)]
        public Uri ImageUri { get; set; }

        /// <summary>
        /// This is the only property that raises PropertyChanged, so bound views refresh when the
        /// summary is replaced.
        /// </summary>
        [ProtoMember(11, IsRequired = false)]
        public SubscriptionCacheSummary CacheSummary
        {
            get { return this.cacheSummary; }
            set
            {
                this.cacheSummary = value;
                this.OnPropertyChanged("CacheSummary");
            }
        }

        [ProtoMember(12, IsRequired = false)]
        public NetworkCredential Credential { get; set; }

        public IEnumerable<Episode> OrderEpisodes(IEnumerable<Episode> list)
        {
            // OrderBy is stable, so episodes with equal dates keep their input order.
            return this.NewestFirst
                ? list.OrderByDescending(e => e.Date)
                : list.OrderBy(e => e.Date);
        }

        int IComparer<Episode>.Compare(Episode x, Episode y)
        {
            // Negating the result reverses the order. For example, if x is earlier, CompareTo
            // gives -1, which becomes 1 under NewestFirst, so x sorts after y.
            var value = x.Date.CompareTo(y.Date);
            if (this.NewestFirst)
                return value * -1;

            return value;
        }

        #region Implementation of IFeedDescriptor

        /// <summary>
        /// Subscriptions supply no description, so this always returns null.
        /// </summary>
        string IFeedDescriptor.Description { get { return null; } }

        Uri IFeedDescriptor.ThumbnailImageUri { get { return this.ImageUri; } }

        #endregion
    }
}
