using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Model;
using Microsoft.Phone.Shell;
using System;
using System.Windows.Navigation;

namespace Selrolia.WindowsPhone.ViewModels
{
    /// <summary>
    /// Provides a base class that can provide most functionality common to page view models.
    /// </summary>
    public class ViewModelBase : NotifyBase, IDisposable
    {
        ProgressIndicator progressIndicator;
        readonly INavigationService navigationService;
        /// <summary>
        /// The page this model belongs to, with the query stripped, so different query values still
        /// count as the same page.
        /// </summary>
        readonly Uri currentSource;
        TransitionHint transitionHint;

#region Construction

        public ViewModelBase(INavigationService navigationService)
        {
            this.navigationService = navigationService;
            // Whatever page is current at construction becomes this model's page, so the model
            // must be created while its own page is the navigation target.
            this.currentSource = navigationService.Source.RemoveQuery();
            // Detached only in Dispose. Until then this model sees every navigation in the app.
            navigationService.Navigated += OnNavigated;
        }

        protected INavigationService NavigationService
        {
            get { return navigationService; }
        }
        
#endregion
        
        /// <summary>
        /// Returns a boolean value that describes whether the view model can handle
        /// the specified navigation Uri.
        /// </summary>
        protected virtual bool CanHandleNavigation(Uri baseUri)
        {
            // Compares paths only. For example, "/Views/FeedDetails.xaml?feed=x" matches
            // "/Views/FeedDetails.xaml".
            return baseUri.RemoveQuery() == currentSource ;
        }

        void OnNavigated(Object sender, NavigationEventArgs e)
        {
            if (CanHandleNavigation(e.Uri))
            {
                // Runs before IsCurrent is updated, so an override still sees the previous value.
                OnNavigatedTo(e);
                IsCurrent = true;
            }
            else
            {
                // Only a model that was current gets OnNavigatedFrom. Leaving some unrelated page
                // does not notify it.
                if (IsCurrent)
                    OnNavigatedFrom(e);
                IsCurrent = false;
            }
        }

        /// <summary>
        /// Gets a boolean value that indicates whether the view model is the current view model at the
        /// top of the navigation stack.
        /// </summary>
        protected bool IsCurrent { get; private set; }

        /// <summary>
        /// Gets a Boolean value that indicates whether the view model's progress indicator is visible.
        /// </summary>
        protected Boolean IsProgressIndicatorVisible
        {
            get { return (ProgressIndicator != null) && ProgressIndicator.IsVisible; }
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs args)
        {
            // should be overridden
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
            // should be overridden
        }

        /// <summary>
        /// Begins a new transition to the specified Uri.
        /// </summary>
        protected virtual void Navigate(Uri uri, TransitionHint transitionHint)
        {
            // Set before Navigate, so the hint is already in place when the navigation events
            // fire.
            this.TransitionHint = transitionHint;
            navigationService.Navigate(uri);
        }

        /// <summary>
        /// Specifies the transition that was used to navigate to the current view model.
        /// </summary>
        public TransitionHint TransitionHint
        {
            get
            { return transitionHint; }
            set
            { transitionHint = value; OnPropertyChanged("TransitionHint"); }
        }

        /// <summary>
        /// Meant for a using block: disposing the result calls StopLoading. Calls are not counted,
        /// so with nested loads the first Dispose hides the indicator.
        /// </summary>
        protected IDisposable StartLoading(string status)
        {
            ProgressIndicator = new ProgressIndicator { IsIndeterminate = true, IsVisible = true, Text = status };
            return new DelegateDisposable(StopLoading);
        }

        protected void StopLoading()
        {
            // Replaced with a hidden indicator rather than null, so bindings always get an object
            // and IsProgressIndicatorVisible returns false.
            ProgressIndicator = new ProgressIndicator { IsVisible = false };
        }

        public ProgressIndicator ProgressIndicator
        {
            get
            {
                return progressIndicator;
            }
            set
            {
                progressIndicator = value;
                OnPropertyChanged("ProgressIndicator");
            }
        }

        public virtual void Dispose()
        {
            navigationService.Navigated -= OnNavigated;
        }

        class DelegateDisposable : IDisposable
        {
            Action dispose;

            public DelegateDisposable(Action dispose)
            {
                this.dispose = dispose;
            }

            public void Dispose()
            {
                // Runs the action again on every Dispose call.
                dispose();
            }
        }
    }
}
