/*
 * Adapts a PhoneApplicationFrame to INavigationService and adds back stack editing on top of plain
 * navigation. The constructor hooks the frame's Navigating and Navigated events: Navigating
 * records the target URI so Source reports the destination while a navigation is in flight, and
 * Navigated clears it and applies any pending back stack change requested by Replace or
 * GoBackOrGoHome. Those two methods only set a flag and navigate, so their effect on the back
 * stack happens after the navigation completes. Query parameters are parsed again on each read of
 * CurrentSourceParams or SourceParams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Model
{
    public class PhoneApplicationFrameNavigationService : INavigationService
    {
        private PhoneApplicationFrame frame;
        private Uri source;
        private bool clearBackStackAfterNextNavigation;
        private bool isReplacing;
        
        public PhoneApplicationFrameNavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
            frame.Navigating += OnNavigating;
            frame.Navigated += OnNavigated;
        }

        private void OnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            source = e.Uri;
        }

        private void OnNavigated(object sender, NavigationEventArgs e)
        {
            source = null;

            // After a replace, the newest back entry is the page just left; removing it lets the
            // new page take that page's place in history.
            if (this.isReplacing)
            {
                this.isReplacing = false;

                var current = this.frame.BackStack.FirstOrDefault();

                if (current != null)
                {
                    this.frame.RemoveBackEntry();
                }
            }

            if (clearBackStackAfterNextNavigation)
            {
                clearBackStackAfterNextNavigation = false;
                ClearBackStack();
            }
        }

        /// <summary>
        /// Removes entries one at a time until BackStack is empty, because RemoveBackEntry removes
        /// only the most recent entry per call.
        /// </summary>
        private void ClearBackStack()
        {
            var current = this.frame.BackStack.FirstOrDefault();

            while (current != null)
            {
                this.frame.RemoveBackEntry();
                current = this.frame.BackStack.FirstOrDefault();
            }
        }

        public Uri CurrentSource
        {
            get { return frame.CurrentSource; }
        }

        public IDictionary<string, string> CurrentSourceParams
        {
            get { return ParseQueryString(CurrentSource); }
        }

        public void Navigate(Uri uri)
        {
            frame.TryNavigate(uri);
        }

        public void Replace(Uri uri)
        {
            this.isReplacing = true;
            Navigate(uri);
        }

        public void GoBackOrGoHome(Uri home)
        {
            // With an empty back stack the home page is opened instead, and the back stack is
            // wiped once it loads so home is the only page in history.
            if (frame.CanGoBack && frame.BackStack.Count() > 0)
            {
                GoBack();
            }
            else
            {
                clearBackStackAfterNextNavigation = true;
                Navigate(home);
            }
        }

        /// <summary>
        /// Pops entries until the newest one matches the predicate and then goes back to it; if the
        /// current page already matches nothing happens, and if no entry matches the back stack
        /// ends up empty with no navigation.
        /// </summary>
        public void GoBackTo(Func<Uri, bool> predicate)
        {
            if (predicate(frame.CurrentSource))
            {
                return;
            }
            
            while(true)
            {
                var current = frame.BackStack.FirstOrDefault();

                if (current == null || predicate(current.Source))
                {    
                    if (current != null)
                    {
                        frame.GoBack();
                    }
                    return;
                }

                frame.RemoveBackEntry();
            }
        }

        private static IDictionary<string, string> ParseQueryString(Uri uri)
        {
            // make URI fully qualified so we can use its Query property.  To do that, we 
            // first need to know the URI so they can be resolved correctly.  As we're just 
            // interested in pulling query sting arguments, we use a place holder domain.
            uri = new Uri(new Uri("http://tempuri.org"), uri);

            string queryString = uri.Query;

            // An empty query or a lone question mark yields an empty dictionary.
            if (queryString.Length < 2)
            {
                return new Dictionary<string, string>();
            }

            string trimmedQueryString = queryString.Substring(1);

            string[] rawParams = trimmedQueryString.Split('&');
            return rawParams.Select(pairString => pairString.Split('=')).GroupBy(kvp => Uri.UnescapeDataString(kvp[0])).ToDictionary(
                group => group.Key,
                group => Uri.UnescapeDataString(group.First()[1])
                );
        }

        public Uri Source
        {
            // During a navigation this is the destination recorded in OnNavigating; otherwise it
            // is the frame's current page.
            get { return source ?? CurrentSource; }
        }

        public IDictionary<string, string> SourceParams
        {
            get { return ParseQueryString(Source); }
        }

        public event NavigatedEventHandler Navigated
        {
            add { frame.Navigated += value; }
            remove { frame.Navigated -= value; }
        }

        public event NavigatingCancelEventHandler Navigating
        {
            add { frame.Navigating += value; }
            remove { frame.Navigating -= value; }
        }

        public void GoBack()
        {
            if (this.frame.CanGoBack)
            {
                this.frame.TryGoBack();
            }
        }
    }
}
