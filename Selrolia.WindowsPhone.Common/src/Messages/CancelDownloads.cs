/*
 * Message carrying a sequence of episodes, stored as given and neither copied nor enumerated here.
 */
using System.Collections.Generic;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class CancelDownloads
    {
        public CancelDownloads(IEnumerable<Episode> episodes)
        {
            Episodes = episodes;
        }

        public IEnumerable<Episode> Episodes { get; private set; }
    }
}
