/*
 * The result of a download: a bitmap, or no bitmap when IsUnmodified is set. LastModified feeds
 * the next conditional request.
 */
using System;
using System.Windows.Media.Imaging;

namespace Selrolia.WindowsPhone.Model
{
    public class RemoteImage
    {
        public bool IsUnmodified { get; set; }

        public BitmapImage Image { get; set; }

        public DateTimeOffset LastModified { get; set; }
    }
}
