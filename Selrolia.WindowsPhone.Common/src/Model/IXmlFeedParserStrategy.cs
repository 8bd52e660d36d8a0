/*
 * Pairs a CanParse test on an XmlReader with Parse, so a caller can pick whichever strategy
 * accepts the document.
 */
using System.Xml;

namespace Selrolia.WindowsPhone.Model
{
    public interface IXmlFeedParserStrategy
    {
        bool CanParse(XmlReader reader);
        Feed Parse(XmlReader reader, int maxEpisodeCount);
    }
}
