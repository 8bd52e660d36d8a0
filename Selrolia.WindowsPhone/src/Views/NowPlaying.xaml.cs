/*
 * Page code-behind whose constructor only loads the components declared in its XAML markup, with
 * no other logic.
 */
using System.Windows;
using Selrolia.WindowsPhone.Controls;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.ViewModels;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Selrolia.WindowsPhone.Views
{
    public partial class NowPlaying : PhoneApplicationPage
    {
        public NowPlaying()
        {
            InitializeComponent();
        }
    }
}
