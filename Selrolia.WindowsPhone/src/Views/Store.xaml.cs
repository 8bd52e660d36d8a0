/*
 * Makes the page's continuum transitions start from the list entry the user picked inside a pivot.
 * For each pivot item a dictionary maps data items to the ContentPresenter showing them, filled by
 * the Link and Unlink events of that item's LongListSelector. Only the selected pivot item's
 * selector is hooked at a time; each selection change moves the handlers to the new one. When the
 * forward-out or backward-in transition resolves its element, the selected item's presenter, or
 * its TitleBlock child, replaces the default of the whole pivot.
 */
using System;
using System.Linq;
using System.Windows;
using Selrolia.WindowsPhone.Controls;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.ViewModels;
using LinqToVisualTree;
using Microsoft.Phone.Controls;
using System.Windows.Controls;
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Views
{
    public partial class Store : PhoneApplicationPage
    {
        public Store()
        {
            InitializeComponent();
            InitTransitions();
        }

        /// <summary>
        /// One dictionary per pivot item, indexed by pivot position; an entry lasts from Link until
        /// Unlink for that data item.
        /// </summary>
        private readonly List<Dictionary<Object, ContentPresenter>> linkedItems = new List<Dictionary<object, ContentPresenter>>();
        private Dictionary<Object, ContentPresenter> activeLinkedItems;
        private LongListSelector activeSelector;

        /// <summary>
        /// True when the OS major version is above 7, e.g. 8; false on 7.x.
        /// </summary>
        private bool IsFastEnoughToTransitionPivot()
        {
            return Environment.OSVersion.Version.Major > 7;
        }

        protected void InitTransitions()
        {
            //this will run through the loading procces.
            FeedPivot.ApplyTemplate();
            
            //Add the dictionaries for the linked elements
            for(var i = 0; i < FeedPivot.Items.Count; i++)
            {
                // Must be filled before any selection change, since the handler indexes this list
                // by SelectedIndex.
                linkedItems.Add(new Dictionary<Object, ContentPresenter>());                
            }

            ConfigureContinuumTransition(ContinuumForwardOutTransition);
            ConfigureContinuumTransition(ContinuumBackwardInTransition);
            FeedPivot.SelectionChanged += OnFeedPivotSelectionChanged;
            // Loaded calls the selection handler once with null arguments so the initially
            // selected pivot item's selector is hooked without a swipe.
            Loaded += Store_Loaded;
        }

        void Store_Loaded(object sender, RoutedEventArgs e)
        {
            OnFeedPivotSelectionChanged(this, null);
        }

        void OnFeedPivotSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Unlink everything to start
            if(activeSelector != null)
            {
                activeSelector.Link -= EpisodesSelector_Link;
                activeSelector.Unlink -= EpisodesSelector_Unlink;
            }

            //Set up the selected selector
            activeLinkedItems = linkedItems[this.FeedPivot.SelectedIndex];
            
            // Takes the first LongListSelector in the selected pivot item's visual tree; if none
            // is found, nothing is recorded for that pivot item.
            activeSelector = ((PivotItem)FeedPivot.Items[FeedPivot.SelectedIndex]).Descendants<LongListSelector>().FirstOrDefault() as LongListSelector;

            if(activeSelector != null)
            {
                activeSelector.Link += EpisodesSelector_Link;
                activeSelector.Unlink += EpisodesSelector_Unlink;
            }
        }

        
        /// <summary>
        /// When the EpisodeSelector unlinks an item, remove it from the active linked items
        /// </summary>
        void EpisodesSelector_Unlink(object sender, LinkUnlinkEventArgs e)
        {
            // Unlinks for content never recorded, or with null content, are ignored.
            if(e.ContentPresenter.Content != null && activeLinkedItems.ContainsKey(e.ContentPresenter.Content))
                activeLinkedItems.Remove(e.ContentPresenter.Content);
        }

        /// <summary>
        /// Linking the same data item again replaces the earlier presenter.
        /// </summary>
        void EpisodesSelector_Link(object sender, LinkUnlinkEventArgs e)
        {
            if (e.ContentPresenter.Content != null)
                activeLinkedItems[e.ContentPresenter.Content] = e.ContentPresenter;
        }

        /// <summary>
        /// Hook the transition to the continuum element
        /// </summary>
        /// <param name="transition"></param>
        private void ConfigureContinuumTransition(ContinuumTransition transition)
        {
            // The whole pivot is the default element; the resolving handler may override it.
            transition.ContinuumElement = FeedPivot;
            transition.ResolvingContinuumElement += OnResolvingContinuumElement;
        }

        /// <summary>
        /// Continuum element, resolve from the lookup
        /// </summary>
        void OnResolvingContinuumElement(object sender, ResolvingContinuumElementEventArgs e)
        {
            if (activeSelector != null)
            {
                var item = activeSelector.SelectedItem;
                // After the selection handler runs, this is the same dictionary as
                // activeLinkedItems; a selected item that was unlinked has no entry, so the pivot
                // stays the element.
                if (item != null && linkedItems[FeedPivot.SelectedIndex].ContainsKey(item))
                {
                    var presenter = linkedItems[FeedPivot.SelectedIndex][item];
                    // Searches all descendants for an element named "TitleBlock" and falls back to
                    // the whole presenter if none exists.
                    e.ContinuumElement = presenter.Descendants().FirstOrDefault(x => (string) x.GetValue(FrameworkElement.NameProperty) == "TitleBlock") ?? presenter;
                }
            }
        }
    }
}
