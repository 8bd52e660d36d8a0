// Stand-in for Silverlight's element tree on Windows Phone: dependency objects with
// their values, elements with a name, an inherited DataContext, a parent and children
// (walked by VisualTreeHelper), and Loaded/Unloaded. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace System.Windows
{
    public sealed class DependencyProperty
    {
        public DependencyProperty(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        public object GetValue(DependencyProperty property)
        {
            object value;
            // An unset property reads as null here, whereas Silverlight returns the default value
            // from the property's registered metadata, such as 0.0 for a double.
            return values.TryGetValue(property, out value) ? value : null;
        }

        public void SetValue(DependencyProperty property, object value)
        {
            values[property] = value;
            OnValueChanged(property);
        }

        public void ClearValue(DependencyProperty property)
        {
            values.Remove(property);
            OnValueChanged(property);
        }

        internal virtual void OnValueChanged(DependencyProperty property)
        {
        }

        /// <summary>The objects below this one in the tree.</summary>
        internal virtual IEnumerable<DependencyObject> ChildrenOfTree
        {
            get { return Enumerable.Empty<DependencyObject>(); }
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public ExceptionRoutedEventArgs(Exception errorException)
        {
            ErrorException = errorException;
        }

        public Exception ErrorException { get; private set; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public double Opacity { get; set; } = 1;
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty NameProperty = new DependencyProperty("Name");
        private static readonly DependencyProperty DataContextProperty = new DependencyProperty("DataContext");
        private bool isLoaded;

        /// <summary>The names that the XAML loaded into this element registered.</summary>
        internal Dictionary<string, object> NameScope;

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public DependencyObject Parent { get; internal set; }

        public object DataContext
        {
            get
            {
                for (DependencyObject element = this; element != null; element = (element as FrameworkElement)?.Parent)
                {
                    var frameworkElement = element as FrameworkElement;
                    if (frameworkElement != null && frameworkElement.HasLocalDataContext)
                        return frameworkElement.GetValue(DataContextProperty);
                }
                return null;
            }
            set { SetValue(DataContextProperty, value); }
        }

        private bool HasLocalDataContext
        {
            // A DataContext set locally to null counts as unset here, so the parent's value is
            // inherited. In Silverlight a local null takes precedence and the element's
            // DataContext stays null.
            get { return GetValue(DataContextProperty) != null; }
        }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        public event EventHandler LayoutUpdated;

        public object FindName(string name)
        {
            for (DependencyObject element = this; element != null; element = (element as FrameworkElement)?.Parent)
            {
                var scope = (element as FrameworkElement)?.NameScope;
                object found;
                if (scope != null && scope.TryGetValue(name, out found))
                    return found;
            }
            return null;
        }

        public bool ApplyTemplate()
        {
            // The base OnApplyTemplate here returns false because no control template is ever
            // built. Silverlight returns true when the call has just built the control's visual
            // tree from its template.
            return OnApplyTemplate();
        }

        internal virtual bool OnApplyTemplate()
        {
            return false;
        }

        public void UpdateLayout()
        {
            var handler = LayoutUpdated;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>Sets this element as the parent of a child element, as adding it to the tree does.</summary>
        internal void Adopt(object child)
        {
            var element = child as FrameworkElement;
            if (element != null)
            {
                element.Parent = this;
                if (isLoaded)
                    element.RaiseLoaded();
            }
        }

        internal void Release(object child)
        {
            var element = child as FrameworkElement;
            if (element != null && element.Parent == this)
            {
                element.Parent = null;
                element.RaiseUnloaded();
            }
        }

        internal void RaiseLoaded()
        {
            if (isLoaded)
                return;
            isLoaded = true;
            foreach (var child in ChildrenOfTree.OfType<FrameworkElement>().ToList())
                child.RaiseLoaded();
            UpdateLayout();
            var handler = Loaded;
            if (handler != null)
                handler(this, new RoutedEventArgs());
        }

        internal void RaiseUnloaded()
        {
            if (!isLoaded)
                return;
            isLoaded = false;
            foreach (var child in ChildrenOfTree.OfType<FrameworkElement>().ToList())
                child.RaiseUnloaded();
            var handler = Unloaded;
            if (handler != null)
                handler(this, new RoutedEventArgs());
        }
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    /// <summary>
    /// The phone's message box: the stand-in asks the host's user through PhoneUser.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var answer = PhoneUser.Ask(caption + ": " + messageBoxText, button == MessageBoxButton.OK ? new[] { "ok" } : new[] { "ok", "cancel" });
            return string.Equals(answer, "cancel", StringComparison.OrdinalIgnoreCase) ? MessageBoxResult.Cancel : MessageBoxResult.OK;
        }
    }

    /// <summary>
    /// Stand-in phone: the person holding the phone. The host sets Answer (PhoneHost asks
    /// on its console; a test answers for itself); with no one set, the first choice is taken.
    /// </summary>
    public static class PhoneUser
    {
        public static Func<string, string[], string> Answer { get; set; }

        public static string Ask(string question, string[] choices)
        {
            var answer = Answer;
            return answer == null ? choices.FirstOrDefault() : answer(question, choices);
        }
    }
}

namespace System.Windows.Markup
{
    /// <summary>Names the property that an element's content in XAML goes into.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            return reference.ChildrenOfTree.Count();
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return reference.ChildrenOfTree.ElementAt(childIndex);
        }

        public static DependencyObject GetParent(DependencyObject reference)
        {
            return (reference as FrameworkElement)?.Parent;
        }
    }

    public enum MediaElementState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Individualizing,
        AcquiringLicense
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>An animation; the stand-in completes it at once, as nothing is drawn.</summary>
    public class Storyboard : DependencyObject
    {
        public event EventHandler Completed;

        public void Begin()
        {
            // Completed therefore runs inside Begin, on the caller's thread, before Begin returns.
            // In Silverlight it is raised later, after the animation's duration has passed.
            var handler = Completed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
