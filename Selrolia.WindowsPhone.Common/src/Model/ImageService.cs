/*
 * Downloads album art over HTTP with conditional requests, re-encodes a bitmap as a JPEG at an
 * album image's size, and loads the bundled fallback art. DownloadImage sends If-Modified-Since
 * when a previous timestamp is known. It reports a 304 response as an unmodified result instead of
 * an error, carrying the caller's timestamp forward. The LastModified it returns is the value a
 * later call should pass back. Resize works synchronously and returns a task that is already
 * complete.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Selrolia.WindowsPhone.Diagnostics;

namespace Selrolia.WindowsPhone.Model
{
    public class ImageService : IImageService
    {
        private static readonly Uri DefaultImageUri = new Uri("Assets/DefaultAlbumArt.png", UriKind.Relative);
        private const int JpegQuality = 90;

        private readonly ILog log;
        private readonly IWebRequestCreate webRequestCreate;

        public ImageService(ILog log, IWebRequestCreate webRequestCreate)
        {
            this.log = log;
            this.webRequestCreate = webRequestCreate;
        }

        public async Task<RemoteImage> DownloadImage(Uri uri, DateTimeOffset lastModified)
        {
            var request = (HttpWebRequest)webRequestCreate.Create(uri);
            // DateTimeOffset.MinValue means no earlier copy is known, so the request goes out
            // unconditional.
            if (lastModified != DateTimeOffset.MinValue)
            {
                request.IfModifiedSince = lastModified.UtcDateTime;
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException ex)
            {
                // HttpWebRequest surfaces a 304 as a WebException, so the not-modified case is
                // recognised here from the error response's status code.
                var errorResponse = ex.Response as HttpWebResponse;
                if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotModified)
                {
                    return new RemoteImage { IsUnmodified = true, LastModified = lastModified };
                }

                log.Write("Image download failed - " + ex.Message);
                // Every other failure is logged and rethrown unchanged.
                throw;
            }

            using (response)
            using (var stream = response.GetResponseStream())
            {
                // BitmapCreateOptions.None decodes at once instead of delaying, so the image is
                // complete before the response stream is disposed when the using block ends.
                var image = new BitmapImage { CreateOptions = BitmapCreateOptions.None };
                image.SetSource(stream);
                // A missing Last-Modified header yields MinValue, which makes the next download of
                // this image unconditional.
                var modified = response.Headers[HttpResponseHeader.LastModified] != null ? new DateTimeOffset(response.LastModified) : DateTimeOffset.MinValue;
                return new RemoteImage { Image = image, LastModified = modified };
            }
        }

        public Task Resize(BitmapImage image, AlbumImage albumImage, Stream output)
        {
            var bitmap = new WriteableBitmap(image);
            // The bitmap is scaled to the album image's size, with orientation 0 and quality 90.
            // Fractional sizes are truncated by the int cast, so 172.9 becomes 172.
            bitmap.SaveJpeg(output, (int)albumImage.Size.Width, (int)albumImage.Size.Height, 0, JpegQuality);
            return TaskEx.FromResult(default(object));
        }

        public BitmapImage LoadDefaultImage()
        {
            var image = new BitmapImage { CreateOptions = BitmapCreateOptions.None };
            // The resource stream is closed right after SetSource, which is why this image also
            // uses immediate decoding.
            using (var stream = Application.GetResourceStream(DefaultImageUri).Stream)
            {
                image.SetSource(stream);
            }
            return image;
        }
    }
}
