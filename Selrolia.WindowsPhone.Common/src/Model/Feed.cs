/*
 * Holds a subscribed feed's metadata and its episode list, serialized with protobuf-net.
 * Episode.Feed is ignored by serialization, so AfterDeserialize must run after loading to point
 * each episode back at this feed. Code touching the episode list locks SyncRoot. Equality and
 * hashing use SubscriptionId alone.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;
using Selrolia.WindowsPhone.Extensions;
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Model
{
	[ProtoBuf.ProtoContract]
	public class Feed : IFeedDescriptor
	{
		public Feed ()
		{
			MediaType = MediaType.Audio;
		}
		
		/// <summary>
		/// Unlike the parameterless constructor, this one leaves MediaType at the enum's default
		/// value.
		/// </summary>
		public Feed(Uri sourceUri)
		{
			Source = sourceUri;
		}
		
		[ProtoBuf.ProtoMember(1)]
		public Guid SubscriptionId { get; set; }
		
		[ProtoBuf.ProtoMember(2)]
		public string Title { get; set; }
		
		[ProtoBuf.ProtoMember(3)]
		public string Author { get; set; }
		
		[ProtoBuf.ProtoMember(4)]
		public string Description { get; set; }
		
		[ProtoBuf.ProtoMember(5)]
		public Uri ImageUri { get; set; }
		
		[ProtoBuf.ProtoMember(11)]
		public Uri ThumbnailImageUri { get; set; }

		[ProtoBuf.ProtoMember(14)]
		public Uri TileImageUri { get; set; }

		[ProtoBuf.ProtoMember(6)]
		public Uri Source { get; set; }

		[ProtoBuf.ProtoMember(7)]
		public List<Episode> Episodes { get { return episodes; } set { episodes = value; } }
		/// <summary>
		/// Starts empty, so a new feed has a non-null Episodes list.
		/// </summary>
		private List<Episode> episodes = new List<Episode>();

		[ProtoBuf.ProtoMember(8)]
		public DateTimeOffset LastModified { get; set; }

		[ProtoBuf.ProtoMember(9)]
		public DateTimeOffset CacheExpires { get; set; }

		[ProtoBuf.ProtoMember(10)]
		public DateTimeOffset ImageLastModified { get; set; }
		
		[DefaultValue(MediaType.Audio)]
		[ProtoBuf.ProtoMember(12, IsRequired=false)]
		public MediaType MediaType { get; set; }

		/// <summary>
		/// Has no ProtoMember, so it is not serialized.
		/// </summary>
		public System.Net.NetworkCredential Credential { get; set; }

		public void AfterDeserialize()
		{
			lock (this.SyncRoot)
			{
				foreach (var episode in Episodes)
				{
					episode.Feed = this;
				}
			}
		}

		[ProtoBuf.ProtoMember(13, IsRequired=false)]
		public string ETag { get; set; }
		/// <summary>
		/// Has no ProtoMember, so it is not serialized.
		/// </summary>
		public bool IsDeleted { get; set; }

		#region object overrides
		public override bool Equals(object obj)
		{
			Feed f = obj as Feed;
			return f != null && f.SubscriptionId == this.SubscriptionId;
		}

		public object SyncRoot
		{
			// The lock object belongs to the current list, so assigning a new Episodes list
			// changes it.
			get { return ((System.Collections.ICollection)episodes).SyncRoot; }
		}

		public override int GetHashCode()
		{
			return SubscriptionId.GetHashCode();
		}
		#endregion

		public Episode NewestEpisode
		{
			get
			{
				var episodes = Episodes.SafeClone();
				// Takes the first unplayed episode in list order, otherwise the first episode, and
				// null when the list is empty.
				return episodes.FirstOrDefault(e => !e.Played) ?? episodes.FirstOrDefault();
			}
		}
		
		public Episode MostRecentlyPlayedEpisode
		{
			get
			{
				var episodes = Episodes.SafeClone();
				// Never-played episodes keep the default LastPlayed value, so they sort last.
				// Returns null when the list is empty.
				return episodes.OrderByDescending(e => e.LastPlayed).FirstOrDefault();
			}
		}
	}
}
