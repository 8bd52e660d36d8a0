/*
 * A data contract holding a track's source, display text, album art, an opaque tag and its
 * duration; shutdown stores it in application state, and VideoPlayer fills Duration when media
 * opens.
 */
using System;
using System.Runtime.Serialization;

namespace Selrolia.WindowsPhone.Model
{
    [DataContract]
    public class VideoTrack
    {

        public VideoTrack() { }

        public VideoTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag)
        {
            Source = source;
            Title = title;
            Artist = artist;
            Album = album;
            AlbumArt = albumArt;
            Tag = tag;
        }

        [DataMember]
        public Uri Source { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Artist { get; set; }

        [DataMember]
        public string Album { get; set; }

        [DataMember]
        public Uri AlbumArt { get; set; }

        /// <summary>
        /// Holds TrackData.ToString(); the controller parses it back with new TrackData(tag) to
        /// find the feed and episode.
        /// </summary>
        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public TimeSpan Duration { get; set; }
    }

}
