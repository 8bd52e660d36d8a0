/*
 * Abstracts page navigation. It exposes the current and source URIs, each with a string-keyed
 * parameter dictionary, and raises Navigating and Navigated events. Its operations navigate, go
 * back, go back to a page matching a predicate, go back or home, and replace the current page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Navigation;

namespace Selrolia.WindowsPhone.Model
{
    public interface INavigationService
    {
        Uri CurrentSource { get; }

        IDictionary<string, string> CurrentSourceParams { get; }

        Uri Source { get; }

        IDictionary<string, string> SourceParams { get; }

        void Navigate(Uri uri);

        void GoBack();

        void GoBackTo(Func<Uri, bool> predicate);

        event NavigatedEventHandler Navigated;

        event NavigatingCancelEventHandler Navigating;

        void GoBackOrGoHome(Uri home);

        void Replace(Uri uri);
    }
}
