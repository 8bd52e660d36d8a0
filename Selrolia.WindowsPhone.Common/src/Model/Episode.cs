/*
 * Holds one media item of a feed, serialized with protobuf-net field numbers, and raises change
 * notifications through NotifyBase. Setting PlaybackPosition can mark the episode Played and
 * rewind it once the position falls within a duration-dependent buffer of the end, and clearing
 * Played rewinds it as well. DownloadStatus drives CanPlay and IsValidForDownload. DownloadedBytes
 * over SizeInBytes gives DownloadProgress. Equality and hashing use Uri alone.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Xml.Serialization;
using Selrolia.WindowsPhone.ViewModels;

namespace Selrolia.WindowsPhone.Model
{
	[ProtoBuf.ProtoContract]
	public class Episode : NotifyBase
	{
		/// <summary>
		/// Builds a new episode for a feed with a fresh Id, the feed's SubscriptionId, the current
		/// time as Date and DownloadReason None.
		/// </summary>
		public Episode(Feed feed)
		{
			Id = Guid.NewGuid();
			this.Feed = feed;
			this.SubscriptionId = feed.SubscriptionId;
			Date = DateTimeOffset.Now;
			DownloadReason = DownloadReason.None;
		}

		/// <summary>
		/// Sets the same defaults that the DefaultValue attributes declare.
		/// </summary>
		public Episode()
		{
			MediaType = MediaType.Audio;
			DownloadStatus = DownloadStatus.None;
			DownloadReason = DownloadReason.Subscription;
		}
		
		[ProtoBuf.ProtoIgnore]
		public Feed Feed { get; set; }
		
		[ProtoBuf.ProtoMember(1)]
		public Guid SubscriptionId { get; set; }
		
		[ProtoBuf.ProtoMember(2)]
		public Guid Id { get; set; }

		private TimeSpan playbackPosition;

		[ProtoBuf.ProtoMember(3)]
		public TimeSpan PlaybackPosition
		{
			get { return playbackPosition; }
			set
			{
				playbackPosition = value;
				OnPropertyChanged();

				// The completion check is skipped while Duration is zero. Example: with a 30
				// minute Duration the buffer is 2 minutes, so setting 28:30 leaves 1:30, which is
				// under 2:00, and the episode becomes Played with its position back at zero.
				if (Duration != TimeSpan.Zero)
				{
					if (Duration - PlaybackPosition < PlayedToCompletionBuffer)
					{
						this.Played = true;
						// Writes the field directly, after the notification above has already been
						// raised.
						playbackPosition = TimeSpan.Zero;
					}
				}
			}
		}
		
		[ProtoBuf.ProtoMember(16, IsRequired = false)]
		public DateTimeOffset LastPlayed { get; set; }
		
		public bool CanPlay
		{
			get { return DownloadStatus == DownloadStatus.Downloaded || DownloadStatus == DownloadStatus.None; }
		}
		
		/// <summary>
		/// An episode of up to 5 minutes gets 5 seconds, up to 10 minutes gets 30 seconds, and
		/// anything longer gets 2 minutes. For example, an 8 minute episode gets 30 seconds.
		/// </summary>
		TimeSpan PlayedToCompletionBuffer
		{
			get
			{
				if (Duration <= TimeSpan.FromMinutes(5))
				{
					return TimeSpan.FromSeconds(5);
				}
				else if (Duration <= TimeSpan.FromMinutes(10))
				{
					return TimeSpan.FromSeconds(30);
				}
				else // longer than 10 minutes
				{
					return TimeSpan.FromMinutes(2);
				}
			}
		}
		
		private bool played;

		[ProtoBuf.ProtoMember(4)]
		public bool Played
		{
			get { return played; }
			set
			{
				if(played != value)
				{
					played = value;
					// Marking an episode unplayed rewinds it through the field, so
					// PlaybackPosition's completion check does not run.
					if(!value)
					{
						playbackPosition = TimeSpan.Zero;
					}
					OnPropertyChanged();
				}
			}
		}

		private TimeSpan duration;

		[ProtoBuf.ProtoMember(5)]
		public TimeSpan Duration
		{
			get { return duration; }
			set
			{
				duration = value;
				OnPropertyChanged();
			}
		}

		[ProtoBuf.ProtoMember(6)]
		public DateTimeOffset Date { get; set; }

		[ProtoBuf.ProtoMember(7)]
		public string Title { get; set; }

		[ProtoBuf.ProtoMember(8)]
		public string Description { get; set; }

		[ProtoBuf.ProtoMember(9)]
		public Uri Uri { get; set; }

		private DownloadStatus downloadStatus;

		[ProtoBuf.ProtoMember(10)]
		[DefaultValue(DownloadStatus.None)]
		public DownloadStatus DownloadStatus
		{
			get { return downloadStatus; }
			set
			{
				downloadStatus = value;
                // CanPlay is derived from DownloadStatus, so both names are announced.
                OnPropertiesChanged("DownloadStatus", "CanPlay");
			}
		}

        [DefaultValue(DownloadReason.Subscription)]
        [ProtoBuf.ProtoMember(13, IsRequired=false)]
        public DownloadReason DownloadReason { get; set; }

		private long sizeInBytes;

		[ProtoBuf.ProtoMember(11)]
		public long SizeInBytes
		{
			get { return sizeInBytes; }
			set
			{
				sizeInBytes = value;
				OnPropertyChanged();
			}
		}

        [ProtoBuf.ProtoMember(12, IsRequired = false)]
        [DefaultValue(MediaType.Audio)]
        public MediaType MediaType { get; set; }

        [ProtoBuf.ProtoMember(14, IsRequired=false)]
        [DefaultValue(0)]
        public int DownloadAttempts { get; set; }

        [ProtoBuf.ProtoMember(15, IsRequired=false)]
        public string FileExtension { get; set; }

		private long downloadedBytes;
		[ProtoBuf.ProtoIgnore]
		public long DownloadedBytes
		{
			get { return downloadedBytes; }
			set
			{
				downloadedBytes = value;
				OnPropertyChanged();
				// DownloadProgress is computed from this field, so its listeners are told as well.
				OnPropertyChanged("DownloadProgress");
			}
		}

        [ProtoBuf.ProtoIgnore]
        public double DownloadProgress
        {
            get
            {
                // 2,500,000 of 10,000,000 bytes gives 0.25. A zero size returns 0 instead of
                // dividing by zero.
                if (SizeInBytes != 0) return (double)this.downloadedBytes / (double)this.SizeInBytes;
                return 0;
            }
        }

		/// <summary>
		/// Assumes playback ran on since LastPlayed. For example, position 10:00, last played 3
		/// minutes ago and Duration 12:00 gives 13:00, which is capped to 12:00. It returns false
		/// with zero output if the episode was never played (MinValue), if now is not later than
		/// LastPlayed, or if Duration is zero.
		/// </summary>
		public bool TryEstimatePlaybackPosition(DateTimeOffset now, out TimeSpan output)
		{
			if(LastPlayed != DateTimeOffset.MinValue && now > LastPlayed && Duration != TimeSpan.Zero)
			{
				var realTimeElapsed = now - LastPlayed;
				output = PlaybackPosition + realTimeElapsed;
				if(output > Duration) output = Duration;
				return true;
			}
			output = TimeSpan.Zero;
			return false;
		}

		/// <summary>
		/// Gives a shallow copy that shares the Feed and Uri references. PlaybackPosition is
		/// assigned while Duration is still zero, so its completion check cannot fire, and Played
		/// is then copied as stored.
		/// </summary>
		public Episode Clone()
		{
			return new Episode
			{
				Feed = Feed,
				SubscriptionId = this.SubscriptionId,
				Id = this.Id,
				PlaybackPosition = this.PlaybackPosition,
				Duration = this.Duration,
				Date = this.Date,
				Title = this.Title,
				Description = this.Description,
				Uri = this.Uri,
				DownloadStatus = this.DownloadStatus,
				DownloadedBytes = this.DownloadedBytes,
				SizeInBytes = this.SizeInBytes,
				MediaType = this.MediaType,
                FileExtension = this.FileExtension,
				LastPlayed = this.LastPlayed,
				Played = this.Played,
				DownloadReason = this.DownloadReason,
				DownloadAttempts = this.DownloadAttempts
			};
		}

		public override bool Equals(object obj)
		{
			var episode = obj as Episode;
			// Two episodes with different Ids but equal Uris count as equal.
			return episode != null && episode.Uri == this.Uri;
		}

        public override int GetHashCode()
        {
            return this.Uri.GetHashCode(); 
        }

        /// <summary>
        /// True only while the download is Pending or Started.
        /// </summary>
        public bool IsValidForDownload
        {
            get { return this.DownloadStatus == DownloadStatus.Pending || this.DownloadStatus == DownloadStatus.Started; }
        }
	}
}
