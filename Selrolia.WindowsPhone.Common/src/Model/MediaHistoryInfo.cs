using System.Windows;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// The feed images the phone shows: now playing and history thumbnails in the
    /// media hub, and the live tiles' images, which must live under shared\ShellContent.
    /// </summary>
    public static class MediaHistoryInfo
    {
        /// <summary>
        /// The sizes are in pixels. Now playing is 358 square, and the thumbnail and tile images
        /// are 173 square.
        /// </summary>
        public static readonly AlbumImage NowPlayingImage = new AlbumImage("nowplaying", @"shared\media", new Size(358, 358));

        public static readonly AlbumImage ThumbnailImage = new AlbumImage("thumbnail", @"shared\media", new Size(173, 173));

        /// <summary>
        /// This is the thumbnail's size, but it is stored under shared\ShellContent as live tiles
        /// require.
        /// </summary>
        public static readonly AlbumImage TileImage = new AlbumImage("tile", @"shared\ShellContent", new Size(173, 173));
    }
}
