// Stand-in for Silverlight's bitmaps on Windows Phone: an image holds its encoded
// bytes; decoding and scaling are the renderer's and are not rebuilt.
using System;
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None = 0,
        DelayCreation = 2,
        IgnoreImageCache = 8,
        BackgroundCreation = 16
    }

    public abstract class BitmapSource : ImageSource
    {
        internal byte[] Bytes { get; set; }

        public void SetSource(Stream streamSource)
        {
            var copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Bytes = copy.ToArray();
        }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapCreateOptions CreateOptions { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            Bytes = source.Bytes;
        }
    }

    public static class Extensions
    {
        /// <summary>Writes the image to the stream; the stand-in keeps its bytes as they are.</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            if (bitmap.Bytes != null)
                targetStream.Write(bitmap.Bytes, 0, bitmap.Bytes.Length);
        }
    }
}
