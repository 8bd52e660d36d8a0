/*
 * An immutable description of a stored album image: a name, a base directory and the pixel size
 * that ImageService.Resize saves it at.
 */
using System.Windows;

namespace Selrolia.WindowsPhone.Model
{
    public class AlbumImage
    {
        public AlbumImage(string name, string basePath, Size size)
        {
            Name = name;
            BasePath = basePath;
            Size = size;
        }

        public string Name { get; private set; }

        public string BasePath { get; private set; }

        public Size Size { get; private set; }
    }
}
