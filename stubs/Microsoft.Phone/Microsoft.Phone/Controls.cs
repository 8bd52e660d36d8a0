// Stand-in for the phone's page controls (Microsoft.Phone.Controls, with the Windows
// Phone Toolkit's): the frame navigates between pages found by their XAML path, keeps
// the back stack and raises the navigation events; TransitionFrame runs the pages'
// navigation transitions, whose storyboards complete at once; Pivot builds the template
// shape that code walks; CustomMessageBox asks the phone's user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        internal NavigationInTransition NavigationInTransition;
        internal NavigationOutTransition NavigationOutTransition;
    }

    public class ObscuredEventArgs : EventArgs
    {
    }

    public class PhoneApplicationFrame : ContentControl
    {
        private readonly List<JournalEntry> backStack = new List<JournalEntry>();

        public PhoneApplicationFrame()
        {
            Root = this;
        }

        /// <summary>Stand-in phone: the frame the phone navigates, the last one the app created.</summary>
        public static PhoneApplicationFrame Root { get; private set; }

        public UriMapperBase UriMapper { get; set; }

        public Uri CurrentSource { get; private set; }

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        /// <summary>The pages to go back to, the most recent first.</summary>
        public IEnumerable<JournalEntry> BackStack
        {
            get { return backStack.ToList(); }
        }

        public event NavigatingCancelEventHandler Navigating;
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        /// <summary>Stand-in phone: the navigations asked for and not yet done.</summary>
        internal int PendingNavigations;

        public bool Navigate(Uri source)
        {
            QueueNavigation(source, NavigationMode.New);
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
                throw new InvalidOperationException("There is no page to go back to.");
            QueueNavigation(null, NavigationMode.Back);
        }

        private void QueueNavigation(Uri source, NavigationMode mode)
        {
            System.Threading.Interlocked.Increment(ref PendingNavigations);
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    NavigateNow(source, mode);
                }
                finally
                {
                    System.Threading.Interlocked.Decrement(ref PendingNavigations);
                }
            });
        }

        /// <summary>Stand-in phone: a tombstoned app gets its back stack again; its pages are created anew when the user goes back to them.</summary>
        internal void RestoreBackStack(IEnumerable<Uri> sources)
        {
            backStack.AddRange(sources.Select(source => new JournalEntry(source, null)));
        }

        public JournalEntry RemoveBackEntry()
        {
            var entry = backStack.FirstOrDefault();
            if (entry != null)
                backStack.RemoveAt(0);
            return entry;
        }

        /// <summary>Stand-in phone: the lock screen or a call covers the app, or leaves it.</summary>
        public void RaiseObscured(bool obscured)
        {
            if (obscured && Obscured != null)
                Obscured(this, new ObscuredEventArgs());
            if (!obscured && Unobscured != null)
                Unobscured(this, EventArgs.Empty);
        }

        private void NavigateNow(Uri source, NavigationMode mode)
        {
            var entry = mode == NavigationMode.Back ? backStack.FirstOrDefault() : null;
            if (mode == NavigationMode.Back)
            {
                if (entry == null)
                    return;
                source = entry.Source;
            }

            var navigating = new NavigatingCancelEventArgs(source, mode);
            if (Navigating != null)
                Navigating(this, navigating);
            if (navigating.Cancel)
                return;

            object page;
            try
            {
                page = entry?.Content ?? CreatePage(source);
            }
            catch (Exception ex)
            {
                var failed = new NavigationFailedEventArgs(source, ex);
                if (NavigationFailed != null)
                    NavigationFailed(this, failed);
                if (!failed.Handled)
                    throw;
                return;
            }

            var oldPage = Content as PhoneApplicationPage;
            if (oldPage != null)
                RunTransition(oldPage, mode, false);
            if (mode == NavigationMode.Back)
                backStack.RemoveAt(0);
            else if (Content != null)
                backStack.Insert(0, new JournalEntry(CurrentSource, Content));

            Content = page;
            CurrentSource = source;
            if (Navigated != null)
                Navigated(this, new NavigationEventArgs(page, source, mode));

            var newPage = page as PhoneApplicationPage;
            if (newPage != null)
            {
                newPage.RaiseLoaded();
                RunTransition(newPage, mode, true);
            }
            if (oldPage != null)
                oldPage.RaiseUnloaded();
        }

        private object CreatePage(Uri source)
        {
            var mapped = UriMapper != null ? UriMapper.MapUri(source) : source;
            var path = mapped.OriginalString.Split('?')[0].TrimStart('/');
            var assembly = Application.Current.GetType().Assembly;
            var type = XamlLoader.ClassOf(assembly, path);
            if (type == null)
                throw new InvalidOperationException("No XAML is found at the location '" + path + "'.");
            return Activator.CreateInstance(type);
        }

        internal virtual void RunTransition(PhoneApplicationPage page, NavigationMode mode, bool entering)
        {
        }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
        internal override void RunTransition(PhoneApplicationPage page, NavigationMode mode, bool entering)
        {
            var backward = mode == NavigationMode.Back;
            var element = entering
                ? (page.NavigationInTransition == null ? null : backward ? page.NavigationInTransition.Backward : page.NavigationInTransition.Forward)
                : (page.NavigationOutTransition == null ? null : backward ? page.NavigationOutTransition.Backward : page.NavigationOutTransition.Forward);
            if (element != null)
                element.GetTransition(page).Begin();
        }
    }

    public interface ITransition
    {
        event EventHandler Completed;

        void Begin();
    }

    /// <summary>A transition that runs a storyboard on an element.</summary>
    public class Transition : ITransition
    {
        private readonly Storyboard storyboard;

        public Transition(UIElement element, Storyboard storyboard)
        {
            this.storyboard = storyboard;
            storyboard.Completed += (s, e) =>
            {
                if (Completed != null)
                    Completed(this, EventArgs.Empty);
            };
        }

        public event EventHandler Completed;

        public void Begin()
        {
            storyboard.Begin();
        }
    }

    public abstract class TransitionElement : DependencyObject
    {
        public abstract ITransition GetTransition(UIElement element);
    }

    public class NavigationTransition : DependencyObject
    {
        public TransitionElement Backward { get; set; }

        public TransitionElement Forward { get; set; }
    }

    public class NavigationInTransition : NavigationTransition
    {
    }

    public class NavigationOutTransition : NavigationTransition
    {
    }

    /// <summary>
    /// These setters take only pages and throw InvalidCastException for any other element. The
    /// toolkit's attached properties can be set on any UIElement.
    /// </summary>
    public static class TransitionService
    {
        public static void SetNavigationInTransition(UIElement element, NavigationInTransition value)
        {
            ((PhoneApplicationPage)element).NavigationInTransition = value;
        }

        public static void SetNavigationOutTransition(UIElement element, NavigationOutTransition value)
        {
            ((PhoneApplicationPage)element).NavigationOutTransition = value;
        }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class PivotItemEventArgs : EventArgs
    {
        public PivotItemEventArgs(PivotItem item)
        {
            Item = item;
        }

        public PivotItem Item { get; private set; }
    }

    public class Pivot : Selector
    {
        private Grid template;

        public Pivot()
        {
            SelectedIndex = 0;
            Loaded += (s, e) => OnLoadedPivotItem();
        }

        public object Title { get; set; }

        public event EventHandler<PivotItemEventArgs> LoadedPivotItem;

        /// <summary>The pivot's template: a grid holding the presenter of its title.</summary>
        internal override bool OnApplyTemplate()
        {
            if (template != null)
                return false;
            template = new Grid();
            // The presenter keeps Title as it was when the template was first applied, so a later
            // Title is not shown. The phone's Pivot header follows changes to Title.
            template.Children.Add(new ContentPresenter { Content = Title });
            Adopt(template);
            return true;
        }

        internal override IEnumerable<DependencyObject> ChildrenOfTree
        {
            get { return (template == null ? Enumerable.Empty<DependencyObject>() : new[] { template }).Concat(base.ChildrenOfTree); }
        }

        internal override void OnSelectionChanged(object removed)
        {
            base.OnSelectionChanged(removed);
            OnLoadedPivotItem();
        }

        private void OnLoadedPivotItem()
        {
            var item = SelectedItem as PivotItem;
            if (item != null && LoadedPivotItem != null)
                LoadedPivotItem(this, new PivotItemEventArgs(item));
        }
    }

    public class LinkUnlinkEventArgs : EventArgs
    {
        public LinkUnlinkEventArgs(ContentPresenter contentPresenter)
        {
            ContentPresenter = contentPresenter;
        }

        public ContentPresenter ContentPresenter { get; private set; }
    }

    public class LongListSelector : Control
    {
        public System.Collections.IEnumerable ItemsSource { get; set; }

        public object SelectedItem { get; set; }

        /// <summary>
        /// Nothing here raises Link or Unlink, and no item containers are made. The toolkit's
        /// selector raises these events as its item containers are bound and released.
        /// </summary>
        public event EventHandler<LinkUnlinkEventArgs> Link;

        public event EventHandler<LinkUnlinkEventArgs> Unlink;
    }

    public enum CustomMessageBoxResult
    {
        LeftButton,
        RightButton,
        None
    }

    public class DismissedEventArgs : EventArgs
    {
        public DismissedEventArgs(CustomMessageBoxResult result)
        {
            Result = result;
        }

        public CustomMessageBoxResult Result { get; private set; }
    }

    [ContentProperty("Content")]
    public class CustomMessageBox : ContentControl
    {
        public string Caption { get; set; }

        public string Message { get; set; }

        public object LeftButtonContent { get; set; }

        public object RightButtonContent { get; set; }

        public event EventHandler<DismissedEventArgs> Dismissed;

        /// <summary>Asks the phone's user: each text field in the content, then the buttons.</summary>
        public void Show()
        {
            Dispatcher.BeginInvoke(() =>
            {
                foreach (var field in Descendants(this))
                {
                    if (field is TextBox)
                        ((TextBox)field).Text = PhoneUser.Ask(Caption + ": " + field.Name + "?", new string[0]);
                    else if (field is PasswordBox)
                        ((PasswordBox)field).Password = PhoneUser.Ask(Caption + ": " + field.Name + "?", new string[0]);
                }
                var choices = new[] { LeftButtonContent, RightButtonContent }.Where(c => c != null).Select(c => c.ToString()).ToArray();
                var answer = PhoneUser.Ask(Caption + ": " + Message, choices);
                var result = string.Equals(answer, (string)LeftButtonContent, StringComparison.OrdinalIgnoreCase) ? CustomMessageBoxResult.LeftButton
                    : string.Equals(answer, (string)RightButtonContent, StringComparison.OrdinalIgnoreCase) ? CustomMessageBoxResult.RightButton : CustomMessageBoxResult.None;
                if (Dismissed != null)
                    Dismissed(this, new DismissedEventArgs(result));
            });
        }

        private static IEnumerable<FrameworkElement> Descendants(DependencyObject element)
        {
            foreach (var child in element.ChildrenOfTree.OfType<FrameworkElement>())
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                    yield return descendant;
            }
        }
    }
}
