/*
 * Message wrapping a collection of episodes, stored as given; Episodes can be replaced later
 * through its public setter.
 */
using System.Collections.Generic;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class EnqueDownloads
    {
        public EnqueDownloads(ICollection<Episode> episodes)
        {
            Episodes = episodes;
        }

        public ICollection<Episode> Episodes { get; set; }
    }
}
