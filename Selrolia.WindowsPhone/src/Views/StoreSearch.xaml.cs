/*
 * Makes continuum transitions on a page with one SearchResults list start from the chosen result.
 * The constructor hooks the list's Link and Unlink events, which keep a dictionary from data item
 * to the ContentPresenter currently showing it. When the forward-out or backward-in transition
 * resolves its element, the selected item's TitleBlock child, or its presenter, replaces the
 * default of the whole list.
 */
using System;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.ViewModels;
using Microsoft.Phone.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using LinqToVisualTree;

namespace Selrolia.WindowsPhone.Views
{
    public partial class StoreSearch : PhoneApplicationPage
    {
        public StoreSearch()
        {
            InitializeComponent();
            ConfigureContinuumTransition(ContinuumForwardOutTransition);
            ConfigureContinuumTransition(ContinuumBackwardInTransition);
            SearchResults.Link += EpisodesSelector_Link;
            SearchResults.Unlink += EpisodesSelector_Unlink;
        }

        /// <summary>
        /// Hook the transition to the continuum element
        /// </summary>
        /// <param name="transition"></param>
        private void ConfigureContinuumTransition(ContinuumTransition transition)
        {
            // Whole list by default; OnResolvingContinuumElement replaces it when the selected
            // item has a recorded presenter.
            transition.ContinuumElement = SearchResults;
            transition.ResolvingContinuumElement += OnResolvingContinuumElement;
        }

        /// <summary>
        /// Continuum element, resolve from the lookup
        /// </summary>
        void OnResolvingContinuumElement(object sender, ResolvingContinuumElementEventArgs e)
        {
            var item = SearchResults.SelectedItem;
            // A selected item that was unlinked, or nothing selected, leaves the list as the
            // element.
            if (item != null && linkedItems.ContainsKey(item))
            {
                var presenter = linkedItems[item];
                // Searches every descendant for an element named "TitleBlock" and falls back to
                // the presenter itself.
                e.ContinuumElement = presenter.Descendants().FirstOrDefault(x => (string)x.GetValue(FrameworkElement.NameProperty) == "TitleBlock") ?? presenter;
            }
        }

        private Dictionary<Object, ContentPresenter> linkedItems = new Dictionary<object, ContentPresenter>(); 

        private void EpisodesSelector_Unlink(object sender, LinkUnlinkEventArgs e)
        {
            // Ignores null content and content that was never recorded.
            if (e.ContentPresenter.Content != null && linkedItems.ContainsKey(e.ContentPresenter.Content))
                linkedItems.Remove(e.ContentPresenter.Content);
        }

        /// <summary>
        /// When a selector links, keep track of all the links in case the user
        /// navigates away and then comes back.
        /// </summary>
        void EpisodesSelector_Link(object sender, LinkUnlinkEventArgs e)
        {
            // A repeated Link for the same item overwrites the older presenter.
            if (e.ContentPresenter.Content != null)
                linkedItems[e.ContentPresenter.Content] = e.ContentPresenter;
        }
    }
}
