/*
 * Holds the episode now playing and the list of episodes in the playlist.
 */
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Model
{
    public class Playlist
    {                                                                                  
        public Episode NowPlaying { get; set; }
        public List<Episode> Episodes { get; set; }
    }
}
