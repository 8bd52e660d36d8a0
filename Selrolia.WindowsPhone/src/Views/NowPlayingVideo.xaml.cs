/*
 * Page code-behind whose constructor only loads the components its XAML declares.
 */
using Selrolia.WindowsPhone.ViewModels;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Views
{
    public partial class NowPlayingVideo : PhoneApplicationPage
    {
        public NowPlayingVideo()
        {
            InitializeComponent();
        }
    }
}
