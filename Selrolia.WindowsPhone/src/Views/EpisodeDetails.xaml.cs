/*
 * Page whose continuum in and out transitions animate the PageTitle element, assigned after the
 * first layout pass.
 */
using System;
using Microsoft.Phone.Controls;
using Selrolia.WindowsPhone.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using Selrolia.WindowsPhone.ViewModels;

namespace Selrolia.WindowsPhone.Views
{
    public partial class EpisodeDetails : PhoneApplicationPage
    {
        public EpisodeDetails()
        {
            InitializeComponent();
            LayoutUpdated += EpisodeDetails_LayoutUpdated;
        }

        void EpisodeDetails_LayoutUpdated(object sender, EventArgs e)
        {
            // Unhooked first so later layout passes do not reassign the element; this runs once
            // per page instance.
            LayoutUpdated -= EpisodeDetails_LayoutUpdated;
            ContinuumForwardInTransition.ContinuumElement = PageTitle;
            ContinuumBackwardOutTransition.ContinuumElement = PageTitle;
        }
    }
}
