/*
 * Downloads remote images, resizes bitmaps to an album image size into a stream, and supplies a
 * default image.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Selrolia.WindowsPhone.Model
{
    public interface IImageService
    {
        /// <summary>
        /// lastModified is passed with the address, so the service can compare it with the remote
        /// image's age.
        /// </summary>
        Task<RemoteImage> DownloadImage(Uri uri, DateTimeOffset lastModified);
        /// <summary>
        /// Writes the resized result into the caller's output stream.
        /// </summary>
        Task Resize(BitmapImage image, AlbumImage albumImage, Stream output);
        BitmapImage LoadDefaultImage();
    }
}
