/*
 * Turns a text stream into a Feed by moving an XmlReader to the first element and handing it to
 * the single injected strategy. The strategy decides whether it can read the document; if it
 * declines, NotSupportedException is thrown after the reader is disposed.
 */
namespace Selrolia.WindowsPhone.Model
{
    using System;
    using System.IO;
    using System.Xml;

    public class FactoryFeedParser : IFeedParser
    {
        private IXmlFeedParserStrategy rssFeedParserStrategy;

        public FactoryFeedParser(IXmlFeedParserStrategy rssFeedParserStrategy)
        {
            this.rssFeedParserStrategy = rssFeedParserStrategy;
        }

        public Feed Parse(StreamReader input, int maxEpisodeCount)
        {
            // A null resolver and ignored DTDs keep the reader from fetching external resources or
            // processing document type declarations.
            XmlReaderSettings settings = new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Ignore };
            using (XmlReader reader = XmlReader.Create(input, settings))
            {
                try
                {
                    this.MoveToFirstElement(reader);
                }
                catch (Exception e)
                {
                    // A failure before any element is reached is reported as NotFound, not as a
                    // format error.
                    throw new FeedLoadException(FeedLoadExceptionReason.NotFound, e);
                }

                if (this.rssFeedParserStrategy.CanParse(reader))
                {
                    return this.rssFeedParserStrategy.Parse(reader, maxEpisodeCount);
                }
            }
            throw new NotSupportedException();
        }

        private void MoveToFirstElement(XmlReader reader)
        {
            // Skips the declaration, comments and whitespace that come before the root element.
            while (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
            }
        }
    }
}
