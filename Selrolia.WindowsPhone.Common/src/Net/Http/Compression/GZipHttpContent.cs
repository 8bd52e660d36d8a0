/*
 * HttpContent that exposes a gzip-compressed body as decompressed bytes through an Ionic.Zlib
 * GZipStream created once in the constructor. Reading, serializing and disposing all go through
 * that one stream.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Ionic.Zlib;

namespace Selrolia.WindowsPhone.Net.Http.Compression
{
    public sealed class GZipHttpContent : HttpContent
    {
        private readonly GZipStream m_stream;

        public GZipHttpContent(Stream stream)
        {
            m_stream = new GZipStream(stream, CompressionMode.Decompress);
        }

        /// <summary>
        /// TryAddWithoutValidation copies each header without format checks and without throwing;
        /// any header it cannot add is skipped.
        /// </summary>
        public GZipHttpContent(Stream stream, HttpContentHeaders headers)
            : this(stream)
        {
            foreach (var header in headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        /// <summary>
        /// Returns an already completed task that holds the same stream instance every time, so a
        /// second reader continues where the first stopped.
        /// </summary>
        protected override Task<Stream> CreateContentReadStreamAsync()
        {
            var source = new TaskCompletionSource<Stream>();
            source.TrySetResult(m_stream);
            return source.Task;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return m_stream.CopyToAsync(stream);
        }

        /// <summary>
        /// The decompressed size is unknown until the stream is consumed, so no length is reported.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }

        /// <summary>
        /// Disposes the decompression stream before the base content.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            m_stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
