// Stand-in for Silverlight's navigation types on Windows Phone.
using System;

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh,
        Reset
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode navigationMode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = navigationMode;
        }

        public object Content { get; private set; }

        public Uri Uri { get; private set; }

        public NavigationMode NavigationMode { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    /// <summary>
    /// This stub derives from EventArgs and defines Cancel itself, whereas Silverlight's
    /// NavigatingCancelEventArgs derives from CancelEventArgs.
    /// </summary>
    public class NavigatingCancelEventArgs : EventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode navigationMode)
        {
            Uri = uri;
            NavigationMode = navigationMode;
        }

        public Uri Uri { get; private set; }

        public NavigationMode NavigationMode { get; private set; }

        public bool Cancel { get; set; }
    }

    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; private set; }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public abstract class UriMapperBase
    {
        public abstract Uri MapUri(Uri uri);
    }

    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, object content)
        {
            Source = source;
            Content = content;
        }

        public Uri Source { get; private set; }

        internal object Content { get; private set; }
    }
}
