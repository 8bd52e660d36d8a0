/*
 * Message carrying one Feed, which receivers may replace through the public setter.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class FeedStateChanged
    {
        public FeedStateChanged(Feed feed)
        {
            Feed = feed;
        }

        public Feed Feed { get; set; }
    }
}
