/*
 * Configures the feed details page's continuum transitions. Forward-in and backward-out animate
 * the pivot's first templated ContentPresenter, or the app title until the pivot is set up.
 * Forward-out and backward-in animate the selected episode's TitleBlock. The episode selector's
 * Link and Unlink events keep linkedItems current for OnResolvingContinuumElement. On OS major
 * versions above 7, setup runs in the constructor; otherwise it runs after Loaded and a short
 * delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Selrolia.WindowsPhone.Infrastructure;
using LinqToVisualTree;

namespace Selrolia.WindowsPhone.Views
{
    public partial class FeedDetails : PhoneApplicationPage
    {
        /// <summary>
        /// Maps each item's data object to the ContentPresenter showing it. Link fills it, Unlink
        /// empties it, and it is read when a transition resolves its element.
        /// </summary>
        private Dictionary<object, ContentPresenter> linkedItems = new Dictionary<object, ContentPresenter>();

        public FeedDetails()
        {
            InitializeComponent();

            if (IsFastEnoughToTransitionPivot())
            {
                InitTransitions();
            }
            else
            {
                ContinuumForwardInTransition.ContinuumElement = ApplicationTitle;
                ContinuumBackwardOutTransition.ContinuumElement = ApplicationTitle;
                Loaded += FeedDetails_Loaded;
            }

            EpisodesSelector.Link += EpisodesSelector_Link;
            EpisodesSelector.Unlink += EpisodesSelector_Unlink;
        }

        private bool IsFastEnoughToTransitionPivot()
        {
            // Only the major version counts: 7.x gives false, while 8.0 and later give true.
            return Environment.OSVersion.Version.Major > 7;
        }

        private async void FeedDetails_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes this run only once, even if Loaded fires again when the
            // page re-enters the tree.
            Loaded -= FeedDetails_Loaded;

            // delay the loading of the pivot to give the transition a little more time.
            await TaskEx.Delay(100);

            InitTransitions();
        }

        protected void InitTransitions()
        {
            // The template must be applied first so that the pivot's visual children exist for the
            // query below; First throws if no Grid or ContentPresenter is found.
            this.FeedPivot.ApplyTemplate();
            var linkedPivotItem = this.FeedPivot.Elements().OfType<Grid>().First().Elements().OfType<ContentPresenter>().First();

            this.ContinuumForwardInTransition.ContinuumElement = linkedPivotItem;
            this.ContinuumBackwardOutTransition.ContinuumElement = linkedPivotItem;

            this.ConfigureContinuumTransition(ContinuumForwardOutTransition);
            this.ConfigureContinuumTransition(ContinuumBackwardInTransition);

            // move the EpisodesSelector out of the pivot into its own container.
            ((Panel)this.EpisodesSelector.Parent).Children.Remove(this.EpisodesSelector);
            // An element can have only one parent, so it is removed from the pivot's panel before
            // this Add, which would otherwise throw.
            EpisodesSelectorContainer.Children.Add(this.EpisodesSelector);

            this.PlaceholderGrid.Visibility = Visibility.Collapsed;
            this.FeedPivot.Visibility = Visibility.Visible;
        }

        private void EpisodesSelector_Unlink(object sender, LinkUnlinkEventArgs e)
        {
            // Null content is skipped because a Dictionary key can't be null.
            if (e.ContentPresenter.Content != null && this.linkedItems.ContainsKey(e.ContentPresenter.Content))
            {
                this.linkedItems.Remove(e.ContentPresenter.Content);
            }
        }

        private void EpisodesSelector_Link(object sender, LinkUnlinkEventArgs e)
        {
            if (e.ContentPresenter.Content != null)
            {
                // Indexer assignment adds or replaces, so linking the same item twice keeps the
                // newest presenter.
                this.linkedItems[e.ContentPresenter.Content] = e.ContentPresenter;
            }
        }

        private void ConfigureContinuumTransition(ContinuumTransition transition)
        {
            transition.ContinuumElement = this.EpisodesSelector;
            transition.ResolvingContinuumElement += OnResolvingContinuumElement;
        }
    
        private void OnResolvingContinuumElement(object sender, ResolvingContinuumElementEventArgs e)
        {
            // If nothing is selected, or the selection has no linked presenter, e.ContinuumElement
            // keeps its default, the episode selector. Otherwise the presenter's descendant named
            // TitleBlock is used, falling back to the presenter itself.
            var selection = this.EpisodesSelector.SelectedItem;

            if (selection != null && this.linkedItems.ContainsKey(selection))
            {
                var link = this.linkedItems[selection];

                e.ContinuumElement = 
                    (FrameworkElement)link.Descendants()
                    .FirstOrDefault(x => (string)x.GetValue(FrameworkElement.NameProperty) == "TitleBlock")
                    ?? link;
            }
        }
    }
}
