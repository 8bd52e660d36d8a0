/*
 * Makes every request advertise deflate and gzip. When the response's Content-Encoding names one
 * of them, it swaps the content for a wrapper that decompresses the original stream and carries
 * the same headers. If both are listed, deflate is chosen.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Net.Http.Compression
{
    public class CompressedHttpClientHandler : HttpClientHandler
    {
        /// <summary>
        /// Reports true no matter what the base handler would report.
        /// </summary>
        public override bool SupportsAutomaticDecompression
        {
            get { return true; }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

            var response = await base.SendAsync(request, cancellationToken);

            if (response.Content.Headers.ContentEncoding.Contains("deflate"))
            {
                // The compressed stream is taken from the original content, and all its headers,
                // Content-Encoding included, are copied onto the wrapper.
                response.Content = new DeflateHttpContent(await response.Content.ReadAsStreamAsync(), response.Content.Headers);
            }
            else if (response.Content.Headers.ContentEncoding.Contains("gzip"))
            {
                response.Content = new GZipHttpContent(await response.Content.ReadAsStreamAsync(), response.Content.Headers);
            }

            return response;
        }
    }
}
