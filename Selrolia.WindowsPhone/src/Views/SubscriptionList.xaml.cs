/*
 * Points the subscription page's continuum transitions at the ListBox inside whichever pivot item
 * is selected, and narrows a resolved ListBoxItem to its TitleBlock child. The target is refreshed
 * on a selection change, on page Loaded, and when the selected pivot item finishes loading.
 * linkedItems holds one dictionary per pivot item, and activeLinkedItems tracks the one for the
 * selected index.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selrolia.WindowsPhone.Infrastructure;
using LinqToVisualTree;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Views
{
    public partial class SubscriptionList : PhoneApplicationPage
    {
        /// <summary>
        /// Created in InitTransitions with one entry per pivot item present at that point, so it is
        /// indexed in step with SelectedIndex.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.Dictionary<object, ContentPresenter>> linkedItems = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<object, ContentPresenter>>();

        private System.Collections.Generic.Dictionary<object, ContentPresenter> activeLinkedItems;
        private LongListSelector activeSelector;

        public SubscriptionList()
        {
            InitializeComponent();
            InitTransitions();
        }

        protected void InitTransitions()
        {
            this.SubscriptionPivot.LoadedPivotItem += SubscriptionPivot_LoadedPivotItem;
            this.SubscriptionPivot.ApplyTemplate();

            for (int i = 0; i < this.SubscriptionPivot.Items.Count; i++)
            {
                this.linkedItems.Add(new System.Collections.Generic.Dictionary<object, ContentPresenter>());
            }

            this.ConfigureContinuumTransition(this.ContinuumInTransition);
            this.ConfigureContinuumTransition(this.ContinuumOutTransition);

            this.SubscriptionPivot.SelectionChanged += OnSubscriptionPivotSelectionChanged;
            this.Loaded += SubscriptionList_Loaded;
        }

        private void SubscriptionPivot_LoadedPivotItem(object sender, Microsoft.Phone.Controls.PivotItemEventArgs e)
        {
            // A reference comparison. It repeats the lookup once the selected item's content has
            // loaded, since the ListBox is searched for inside it. Passing null is harmless
            // because the handler ignores its event args.
            if (e.Item == this.SubscriptionPivot.SelectedItem as PivotItem)
            {
                this.OnSubscriptionPivotSelectionChanged(this, null);
            }
        }

        private void SubscriptionList_Loaded(object sender, RoutedEventArgs e)
        {
            this.OnSubscriptionPivotSelectionChanged(this, null);
        }

        private void OnSubscriptionPivotSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex indexes both lists, so it must be in range: -1, or an item added after
            // InitTransitions, would throw.
            this.activeLinkedItems = this.linkedItems[this.SubscriptionPivot.SelectedIndex];
            var activePivotItem = (PivotItem)this.SubscriptionPivot.Items[this.SubscriptionPivot.SelectedIndex];
            var activeSelector = activePivotItem.GetFirstLogicalChildByType<ListBox>(true);

            this.ContinuumInTransition.ContinuumElement = activeSelector;
            this.ContinuumOutTransition.ContinuumElement = activeSelector;
        }

        private void ConfigureContinuumTransition(ContinuumTransition transition)
        {
            // The pivot is the default element until the selection handler replaces it with the
            // active ListBox.
            transition.ContinuumElement = this.SubscriptionPivot;
            transition.ResolvingContinuumElement += OnResolvingContinuumElement;
        }

        private void OnResolvingContinuumElement(object sender, ResolvingContinuumElementEventArgs e)
        {
            // Other element types pass through unchanged, and a ListBoxItem with no TitleBlock
            // descendant keeps itself.
            if (e.ContinuumElement is ListBoxItem)
            {
                e.ContinuumElement =
                    (FrameworkElement)e.ContinuumElement.Descendants()
                    .FirstOrDefault(x => (string)x.GetValue(FrameworkElement.NameProperty) == "TitleBlock")
                    ?? e.ContinuumElement;
            }
        }
    }
}
