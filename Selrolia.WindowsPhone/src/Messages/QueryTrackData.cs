/*
 * A message whose TrackData and media type any holder may set or read.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class QueryTrackData
    {
        public TrackData TrackData { get; set; }

        public MediaType PlayingAsMediaType { get; set; }
    }
}
