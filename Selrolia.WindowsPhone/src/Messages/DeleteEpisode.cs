/*
 * A message carrying one Episode, set by its constructor and fixed afterwards.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class DeleteEpisode
    {
        public DeleteEpisode(Episode episode)
        {
            Episode = episode;
        }

        public Episode Episode { get; private set; }
    }
}
