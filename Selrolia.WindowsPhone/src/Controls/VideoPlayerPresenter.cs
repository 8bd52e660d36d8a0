using System.Windows;
using System.Windows.Controls;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Controls
{
    /// <summary>
    /// Shows the video player: its MediaElement (the content) is attached to the
    /// VideoPlayer while the page is loaded, and detached when it is unloaded.
    /// </summary>
    public class VideoPlayerPresenter : ContentControl
    {
        /// <summary>
        /// Content must be a MediaElement or the casts throw. Attach and Detach follow every Loaded
        /// and Unloaded, so they can run many times.
        /// </summary>
        public VideoPlayerPresenter()
        {
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Instance.Attach((MediaElement)Content);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            VideoPlayer.Instance.Detach((MediaElement)Content);
        }
    }
}
