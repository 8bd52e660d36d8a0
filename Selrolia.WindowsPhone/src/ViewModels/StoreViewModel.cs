/*
 * Drives the store home page. On a fresh visit it builds remote lists of featured, top and new
 * feeds and of categories from the default store provider, and it leaves out the new list when the
 * provider lacks support for it. All lists share one cancellation source, read through
 * GetCancellationToken, which is cancelled and replaced when the page is left. Only the list at
 * ActiveListIndex is observed: its state drives the loading indicator and error handling, and it
 * loads its first page when activated in the Ready state. Selecting a feed or category stores it
 * in SelectedFeed or SelectedCategory, clears the selection and navigates to feed details or the
 * category page. The search and open-feed commands open the store search view in their respective
 * modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using Selrolia.WindowsPhone.Views;
using PhoneCommonStrings = Selrolia.PhoneCommon.Strings;
using System.Windows.Navigation;
using System.Threading;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class StoreViewModel : StoreViewModelBase
    {
        private readonly IFeedCache feedCache;
        private readonly IStoreProviderFactory storeProviderFactory;

        public StoreViewModel(IStoreProviderFactory storeProviderFactory, IMessenger messenger, INavigationService navigationService, IFeedCache feedCache)
            : base(messenger, navigationService)
        {
            this.storeProviderFactory = storeProviderFactory;
            this.feedCache = feedCache;
        }

        protected override bool CanHandleNavigation(Uri baseUri)
        {
            return baseUri == ViewUris.Store;
        }

        protected override void OnNavigatedTo(NavigationEventArgs args)
        {
            // Replaced both on arrival and on leaving, so every visit starts with a source that
            // has not been cancelled.
            cancellationToken = new CancellationTokenSource();

            // When returning to lists that are already built, the else branch assigns the current
            // index back to the setter. That detaches and reattaches the active list's handler,
            // syncs the indicator with the list's current state, and loads the list if it is still
            // Ready.
            if (args.NavigationMode == NavigationMode.New || FeaturedPodcasts == null)
            {
                // With the index set to 0, the setter below first detaches the new first list
                // before attaching it. Removing a handler that was never added does nothing.
                if (this.listViewModels != null && activeListIndex != -1)
                {
                    DetachFromList(this.ActiveList);
                }
                activeListIndex = 0;

                storeProvider = storeProviderFactory.DefaultProvider;

                this.FeaturedPodcasts = CreateListModel<StoreFeed>(storeProvider.GetFeatured);
                this.NewPodcasts = CreateListModel<StoreFeed>(storeProvider.GetNew);
                this.TopPodcasts = CreateListModel<StoreFeed>(storeProvider.GetTop);
                this.Categories = CreateListModel<StoreCategory>(storeProvider.GetCategories);

                FeaturedPodcasts.SelectedItemChanged += OnStoreFeedSelected;
                NewPodcasts.SelectedItemChanged += OnStoreFeedSelected;
                TopPodcasts.SelectedItemChanged += OnStoreFeedSelected;
                Categories.SelectedItemChanged += OnCategorySelected;


                // This order defines the index mapping: 0 featured, 1 top, 2 new, 3 categories.
                // Without new-list support, categories moves to index 2.
                var lists = new List<IRemoteListViewModel> {
                        featuredPodcasts,
                        topPodcasts,
                        newPodcasts,
                        categories
                    };

                if (!storeProvider.SupportsNewList)
                {
                    lists.Remove(newPodcasts);
                }

                this.listViewModels = lists.ToArray();
                this.ActiveListIndex = 0;
            }
            else
            {
                this.ActiveListIndex = this.ActiveListIndex;
            }

            base.OnNavigatedTo(args);
        }

        /// <summary>
        /// Adapts a provider method that takes a token getter into the parameterless page source
        /// that RemoteListViewModel expects. Passing the GetCancellationToken method, rather than a
        /// token, means the field is read each time the getter is invoked.
        /// </summary>
        private RemoteListViewModel<TResult> CreateListModel<TResult>(Func<Func<CancellationToken>, Task<RemoteList<TResult>>> source)
        {
            return new RemoteListViewModel<TResult>(() => source(GetCancellationToken));
        }

        private CancellationTokenSource cancellationToken = new CancellationTokenSource();

        private CancellationToken GetCancellationToken()
        {
            return cancellationToken.Token;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Cancels pending fetches. A list whose fetch ends in OperationCanceledException
            // returns to its previous state, so a later visit can load it again.
            cancellationToken.Cancel();
            cancellationToken = new CancellationTokenSource();
            base.OnNavigatedFrom(e);
        }

        private void OnCategorySelected(object sender, EventArgs e)
        {
            var list = (RemoteListViewModel<StoreCategory>)sender;
            var selectedItem = list.SelectedItem;
            if (selectedItem != null)
            {
                SelectedCategory = selectedItem;
                // Cleared so the same category can be chosen again later. Clearing raises
                // SelectedItemChanged a second time, and that call finds null and does nothing.
                this.Categories.ClearSelection();
                Navigate(ViewUris.StoreCategory, TransitionHint.ItemDetails);
            }
        }

        public StoreCategory SelectedCategory { get; set; }
        public StoreFeed SelectedFeed { get; set; }
        private async void OnStoreFeedSelected(object sender, EventArgs e)
        {
            var list = (RemoteListViewModel<StoreFeed>)sender;
            var selectedItem = list.SelectedItem;
            if (selectedItem != null)
            {
                SelectedFeed = selectedItem;
                // Uses the same clear-then-navigate pattern as categories, shared by the featured,
                // new and top lists.
                list.ClearSelection();
                Navigate(ViewUris.FeedDetails(Guid.Empty), TransitionHint.ItemDetails);
            }
        }

        private RemoteListViewModel<StoreFeed> featuredPodcasts;
        public RemoteListViewModel<StoreFeed> FeaturedPodcasts
        {
            get { return featuredPodcasts; }
            set
            {
                featuredPodcasts = value;
                OnPropertyChanged("FeaturedPodcasts");
            }
        }

        private RemoteListViewModel<StoreFeed> newPodcasts;
        public RemoteListViewModel<StoreFeed> NewPodcasts
        {
            get { return newPodcasts; }
            set
            {
                newPodcasts = value;
                OnPropertyChanged("NewPodcasts");
            }
        }

        private RemoteListViewModel<StoreFeed> topPodcasts;
        public RemoteListViewModel<StoreFeed> TopPodcasts
        {
            get { return topPodcasts; }
            set
            {
                topPodcasts = value;
                OnPropertyChanged("TopPodcasts");
            }
        }

        private RemoteListViewModel<StoreCategory> categories;
        public RemoteListViewModel<StoreCategory> Categories
        {
            get { return categories; }
            set
            {
                categories = value;
                OnPropertyChanged("Categories");
            }
        }

        /// <summary>
        /// Reads the factory's current default provider, whereas Title uses the provider captured
        /// at the last fresh navigation.
        /// </summary>
        public bool ShowNewPodcasts
        {
            get
            {
                return storeProviderFactory.DefaultProvider.SupportsNewList;
            }
        }

        IStoreProvider storeProvider;

        public string Title
        {
            get
            {
                return string.Format(Strings.StoreTitle, storeProvider.DisplayName);
            }
        }

        private int activeListIndex = -1;
        public int ActiveListIndex
        {
            get { return activeListIndex; }
            set
            {
                if (this.listViewModels == null)
                {
                    return;
                }
                if (activeListIndex != -1)
                {
                    DetachFromList(this.ActiveList);
                }
                activeListIndex = value;
                // -1 means no active list: the old list is detached and nothing is attached or
                // loaded.
                if (activeListIndex != -1)
                {
                    var activeList = this.ActiveList;
                    AttachToList(activeList);
                    if (activeList.State == ListLoadState.Ready && activeList.LoadMoreCommand.CanExecute(null))
                    {
                        ActiveList.LoadMoreCommand.Execute(null);
                    }
                }
            }
        }

        private IRemoteListViewModel ActiveList
        {
            get { return this.listViewModels[activeListIndex]; }
        }

        private IRemoteListViewModel[] listViewModels;

        private System.IDisposable loading;

        private void DetachFromList(IRemoteListViewModel list)
        {
            if (loading != null)
            {
                loading.Dispose();
            }
            list.StateChanged -= OnActiveListStateChanged;
        }

        /// <summary>
        /// Disposes the previous indicator handle first, so a handle is held only while the active
        /// list is Loading. The Error state goes to HandleStoreError.
        /// </summary>
        private void OnActiveListStateChanged(object sender, EventArgs e)
        {
            if (loading != null)
            {
                loading.Dispose();
            }

            if (ActiveList.State == ListLoadState.Loading)
            {
                loading = StartLoading(PhoneCommonStrings.Statuses.LoadingLabel);
            }
            if (ActiveList.State == ListLoadState.Error)
            {
                HandleStoreError();
            }

        }

        private void AttachToList(IRemoteListViewModel list)
        {
            list.StateChanged += OnActiveListStateChanged;
            // Immediate call so the indicator reflects a list that is already loading or has
            // failed when it becomes active.
            OnActiveListStateChanged(null, EventArgs.Empty);
        }

        private ICommand searchCommand;
        public ICommand SearchCommand
        {
            // Created on first read and reused afterwards.
            get { return searchCommand ?? (searchCommand = new DelegateCommand(OnSearch)); }
        }

        private void OnSearch()
        {
            Navigate(ViewUris.StoreSearch(StoreSearchMode.Search), TransitionHint.NewItem);
        }

        private ICommand openFeedCommand;
        public ICommand OpenFeedCommand
        {
            get { return openFeedCommand ?? (openFeedCommand = new DelegateCommand(OnOpenFeed)); }
        }

        private void OnOpenFeed()
        {
            Navigate(ViewUris.StoreSearch(StoreSearchMode.Feed), TransitionHint.NewItem);
        }
    }
}
