// Stand-in for Silverlight's controls on Windows Phone: content, panels, items and
// selectors keep their children and data; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>Children of an element: adding one makes the element its parent.</summary>
    public class ElementCollection<T> : Collection<T>
    {
        private readonly FrameworkElement owner;

        internal ElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            // An element that already has a parent is re-parented here, and the old parent's
            // collection still holds it. Silverlight instead throws InvalidOperationException
            // because the element is already the child of another element.
            owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            owner.Release(this[index]);
            base.SetItem(index, item);
            owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            owner.Release(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                owner.Release(item);
            base.ClearItems();
        }
    }

    public class UIElementCollection : ElementCollection<UIElement>
    {
        internal UIElementCollection(FrameworkElement owner)
            : base(owner)
        {
        }
    }

    public class ItemCollection : ElementCollection<object>
    {
        internal ItemCollection(FrameworkElement owner)
            : base(owner)
        {
        }
    }

    public class Control : FrameworkElement
    {
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                Release(content);
                content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<DependencyObject> ChildrenOfTree
        {
            get { return content is DependencyObject ? new[] { (DependencyObject)content } : Enumerable.Empty<DependencyObject>(); }
        }
    }

    public class ContentPresenter : ContentControl
    {
    }

    public class UserControl : ContentControl
    {
    }

    public class Page : UserControl
    {
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        internal override IEnumerable<DependencyObject> ChildrenOfTree
        {
            get { return Children; }
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    [ContentProperty("Text")]
    public class TextBox : Control
    {
        public string Text { get; set; }
    }

    public class PasswordBox : Control
    {
        public string Password { get; set; }
    }

    public class Button : ContentControl
    {
        public ICommand Command { get; set; }

        public object CommandParameter { get; set; }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new ItemCollection(this);
        }

        public ItemCollection Items { get; private set; }

        /// <summary>
        /// ItemsSource is kept apart from Items in this stub: setting it neither fills Items nor
        /// adds tree children. Silverlight fills Items from the source and refuses a source while
        /// Items is not empty.
        /// </summary>
        public IEnumerable ItemsSource { get; set; }

        internal override IEnumerable<DependencyObject> ChildrenOfTree
        {
            get { return Items.OfType<DependencyObject>(); }
        }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }

        public IList RemovedItems { get; private set; }
    }

    public class Selector : ItemsControl
    {
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        private IList AllItems
        {
            get { return ItemsSource == null ? (IList)Items : ItemsSource.Cast<object>().ToList(); }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                var removed = SelectedItem;
                selectedIndex = value;
                OnSelectionChanged(removed);
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < AllItems.Count ? AllItems[selectedIndex] : null; }
            set { SelectedIndex = AllItems.IndexOf(value); }
        }

        internal virtual void OnSelectionChanged(object removed)
        {
            var handler = SelectionChanged;
            if (handler != null && removed != SelectedItem)
                handler(this, new SelectionChangedEventArgs(new[] { removed }, new[] { SelectedItem }));
        }
    }

    public class ListBox : Selector
    {
    }

    public class ListBoxItem : ContentControl
    {
    }
}
