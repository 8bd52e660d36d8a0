/*
 * A message carrying one Episode, set by its constructor and not settable afterwards.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class DownloadEpisode
    {
        public DownloadEpisode(Episode episode)
        {
            Episode = episode;
        }

        public Episode Episode { get; private set; }
    }
}
