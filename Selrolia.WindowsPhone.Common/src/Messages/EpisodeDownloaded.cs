/*
 * Message carrying one Episode, fixed at construction by the private setter.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class EpisodeDownloaded
    {
        public EpisodeDownloaded(Episode episode)
        {
            Episode = episode;
        }

        public Episode Episode { get; private set; }
    }
}
