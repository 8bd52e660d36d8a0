/*
 * Turns a text stream into a Feed, limited to maxEpisodeCount episodes.
 */
using System.IO;

namespace Selrolia.WindowsPhone.Model
{
    public interface IFeedParser
    {
        Feed Parse(StreamReader input, int maxEpisodeCount);
    }
}
