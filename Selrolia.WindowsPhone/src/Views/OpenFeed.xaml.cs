/*
 * Builds the open-feed page, forces a layout pass with UpdateLayout, then makes the page title the
 * element that both the forward-in and backward-out continuum transitions animate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Selrolia.WindowsPhone.ViewModels;
using Selrolia.WindowsPhone.Model;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Views
{
    public partial class OpenFeed : PhoneApplicationPage
    {
        public OpenFeed()
        {
            InitializeComponent();
            this.UpdateLayout();

            this.ContinuumForwardInTransition.ContinuumElement = this.PageTitle;
            this.ContinuumBackwardOutTransition.ContinuumElement = this.PageTitle;
        }
    }
}
