/*
 * Shows one store category as two remote feed lists, audio and video, each searching the default
 * store provider by subscription rank within the category selected on StoreViewModel. Only the
 * list at ActiveListIndex is observed, and its state drives the loading indicator and store error
 * handling. Picking a feed in either list stores it on StoreViewModel and navigates to the feed
 * details view. Each arrival on the page creates a fresh cancellation source that the searches
 * read, and leaving the page cancels it.
 */
using System;
using System.Threading;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Resources;
using Selrolia.WindowsPhone.Views;
using PhoneCommonStrings = Selrolia.PhoneCommon.Strings;
using System.Windows.Navigation;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class StoreCategoryViewModel : StoreViewModelBase
    {
        private readonly IStoreProviderFactory storeProviderFactory;
        private readonly StoreViewModel storeViewModel;
        private readonly IFeedCache feedCache;

        public StoreCategoryViewModel(IStoreProviderFactory storeProviderFactory, IMessenger messenger, INavigationService navigationService, StoreViewModel storeViewModel, IFeedCache feedCache)
            : base(messenger, navigationService)
        {
            this.storeProviderFactory = storeProviderFactory;
            this.storeViewModel = storeViewModel;
            this.feedCache = feedCache;
        }

        private RemoteListViewModel<StoreFeed> audio;
        public RemoteListViewModel<StoreFeed> Audio
        {
            get { return audio; }
            set
            {
                audio = value;
                OnPropertyChanged("Audio");
            }
        }

        private RemoteListViewModel<StoreFeed> video;
        public RemoteListViewModel<StoreFeed> Video
        {
            get { return video; }
            set { video = value;
            OnPropertyChanged("Video");
            }
        }

        private StoreCategory category;
        public StoreCategory Category
        {
            get { return category; }
            set { category = value;
            OnPropertyChanged("Category");
            }
        }


        private CancellationTokenSource cancellationToken = new CancellationTokenSource();

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs args)
        {
            // A new source is created on each visit, because the previous one was cancelled on
            // leaving. The searches read the token through GetCancellationToken, so even lists
            // kept from an earlier visit use this source.
            cancellationToken = new CancellationTokenSource();

            // The lists are rebuilt on a fresh navigation or the first visit. Returning by back
            // navigation keeps the existing lists and their loaded items.
            if (args.NavigationMode == NavigationMode.New || this.Audio == null)
            {
                Category = storeViewModel.SelectedCategory;

                this.audio = new RemoteListViewModel<StoreFeed>(() => storeProviderFactory.DefaultProvider.Search(this.Category, MediaType.Audio, StoreEpisodeOrder.SubscriptionRank, GetCancellationToken));
                this.audio.SelectedItemChanged += OnStoreFeedSelected;
                this.video = new RemoteListViewModel<StoreFeed>(() => storeProviderFactory.DefaultProvider.Search(this.Category, MediaType.Video, StoreEpisodeOrder.SubscriptionRank, GetCancellationToken));
                this.video.SelectedItemChanged += OnStoreFeedSelected;

                // Unhooks the old active list while the old array is still in place. The index is
                // reset to -1 so that the setter below does not try to detach a list from the new
                // array.
                if (this.listViewModels != null && activeListIndex != -1)
                {
                    DetachFromList(this.ActiveList);
                    activeListIndex = -1;
                }
                this.listViewModels = new IRemoteListViewModel[]
                    {
                        this.audio, this.video,
                    };
                this.ActiveListIndex = 0;

            }
            base.OnNavigatedTo(args);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Cancels any pending search. If the search ends with OperationCanceledException, the
            // list restores the state it had before loading.
            cancellationToken.Cancel();
            base.OnNavigatedFrom(e);
        }

        private CancellationToken GetCancellationToken()
        {
            return cancellationToken.Token;
        }




        private void OnStoreFeedSelected(object sender, EventArgs e)
        {
            var list = (RemoteListViewModel<StoreFeed>)sender;
            var selectedItem = list.SelectedItem;
            if (selectedItem != null)
            {
                // Stores the feed on the shared StoreViewModel, which is the same property
                // StoreViewModel sets for its own lists, before navigating.
                storeViewModel.SelectedFeed = selectedItem;
                Navigate(ViewUris.FeedDetails(Guid.Empty), TransitionHint.ItemDetails);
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
                var activeList = this.ActiveList;
                AttachToList(activeList);
                // Only a list in the Ready state is loaded automatically, so switching back to a
                // list that has already loaded does not fetch another page.
                if (activeList.State == ListLoadState.Ready && activeList.LoadMoreCommand.CanExecute(null))
                {
                    ActiveList.LoadMoreCommand.Execute(null);
                }
            }
        }

        private IRemoteListViewModel ActiveList
        {
            get { return this.listViewModels[activeListIndex]; }
        }

        private IRemoteListViewModel[] listViewModels;

        /// <summary>
        /// Handle returned by StartLoading. It is disposed before each new state is handled and on
        /// detaching, so only the latest handle is kept.
        /// </summary>
        private System.IDisposable loading;

        private void DetachFromList(IRemoteListViewModel list)
        {
            if (loading != null)
            {
                loading.Dispose();
            }
            list.StateChanged -= OnActiveListStateChanged;
        }

        private void OnActiveListStateChanged(object sender, EventArgs e)
        {
            if(loading != null)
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
            // Runs the handler once right away so the indicator matches a list that is already
            // loading or has failed when it becomes active.
            OnActiveListStateChanged(null, EventArgs.Empty);
        }
    }
}
