/*
 * Message pairing an Episode with a MediaType value, both fixed at construction through private
 * setters.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class EpisodePlaying
    {
        public EpisodePlaying(Episode episode, MediaType playingAsMediaType)
        {
            Episode = episode;
            PlayingAsMediaType = playingAsMediaType;
        }

        public Episode Episode { get; private set; }

        public MediaType PlayingAsMediaType { get; private set; }
    }
}
