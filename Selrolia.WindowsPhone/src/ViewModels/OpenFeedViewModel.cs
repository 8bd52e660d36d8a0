/*
 * Lets the user subscribe to a feed picked in the store, or change how many episodes an existing
 * subscription keeps synchronized. On a new navigation it either loads a subscription and its
 * cached feed details by the id passed in the navigation parameters, or, without an id, takes the
 * store view model's selected feed and makes a fresh id. The save command then creates a
 * subscription from the store feed, fetching its feed URI first, or updates the loaded one, and
 * goes back only if that succeeds. Saving runs inside a loading scope that changes AllowDataEntry,
 * which is the command's can-execute check, so the command is re-queried before and after the
 * work.
 */
using System;
using System.Windows.Input;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Views;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Navigation;
using Selrolia.WindowsPhone.Resources;
using PhoneCommonStrings = Selrolia.PhoneCommon.Strings;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class OpenFeedViewModel : StoreViewModelBase
    {
        private readonly INavigationService navigationService;
        private readonly ISubscriptionService subscriptionService;
        private readonly IMessenger messenger;
        private readonly StoreViewModel storeViewModel;
        private readonly IFeedCache feedCache;

        /// <summary>
        /// A new source replaces this one on every navigation to the page, and its token is passed
        /// to the feed URI lookup during save.
        /// </summary>
        private CancellationTokenSource cancellationToken = new CancellationTokenSource();
        /// <summary>
        /// Becomes the Guid of a created subscription; for an existing one it is the id from the
        /// navigation parameters and also the feed cache key.
        /// </summary>
        private Guid subscriptionId;
        private StoreFeed storeFeed;
        private Subscription subscription;
        private Feed feed;
        private string title;
        private DelegateCommand saveSubscriptionCommand;
        private DelegateCommand settingsCommand;
        private const int DefaultEpisodeDownloadCount = 3;
        /// <summary>
        /// Copied into SynchronizedEpisodeCount when saving, for both new and existing
        /// subscriptions.
        /// </summary>
        private short episodeDownloadCount = DefaultEpisodeDownloadCount;

        public OpenFeedViewModel(INavigationService navigationService, ISubscriptionService subscriptionService,
            IMessenger messenger, StoreViewModel storeViewModel, IFeedCache feedCache)
            : base(messenger, navigationService)
        {
            this.navigationService = navigationService;
            this.subscriptionService = subscriptionService;
            this.messenger = messenger;
            this.storeViewModel = storeViewModel;
            this.feedCache = feedCache;
            // Executable only while no progress indicator is visible; the FireCanExecuteChanged
            // calls below re-query this lambda whenever that may have changed.
            this.saveSubscriptionCommand =
                new DelegateCommand(OnSaveSubscription, () => this.AllowDataEntry);
        }

        public StoreFeed StoreFeed
        {
            get
            {
                return storeFeed;
            }
            set
            {
                // Clearing subscription and feed makes a later save take the create path, which
                // needs storeFeed; the cleared fields raise no change notifications.
                storeFeed = value;
                subscription = null;
                feed = null;
                OnPropertyChanged("StoreFeed");
                // The value must be non-null because its Title is read.
                Title = value.Title;
            }
        }

        public Subscription Subscription
        {
            get
            {
                return subscription;
            }
            set
            {
                subscription = value;
                // Clearing the store feed makes save take the update path; Title is notified but
                // not changed here, since it comes from Feed.
                storeFeed = null;
                OnPropertyChanged("Subscription");
                OnPropertyChanged("Title");
            }
        }

        public Feed Feed
        {
            get
            {
                return feed;
            }
            set
            {
                feed = value;
                OnPropertyChanged("Feed");
                OnPropertyChanged("Title");
                // Title follows the feed's own title, so feed must be non-null here.
                Title = feed.Title;
            }
        }

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                OnPropertyChanged("Title");
            }
        }

        protected async override void OnNavigatedTo(NavigationEventArgs args)
        {
            cancellationToken = new CancellationTokenSource();

            // Only a New navigation loads state; returning to the page keeps the current fields.
            if (args.NavigationMode == NavigationMode.New)
            {
                if (this.navigationService.SourceParams.ContainsKey("subscriptionId"))
                {
                    // The parameter must be in a Guid format, or the Guid constructor throws.
                    subscriptionId = new Guid(this.navigationService.SourceParams["subscriptionId"]);
                    // Awaited before the base call, so base.OnNavigatedTo runs only after loading
                    // finishes.
                    await LoadSubscription(subscriptionId);
                }
                else
                {
                    subscriptionId = Guid.NewGuid();
                    SetupNewView();
                }
            }

            base.OnNavigatedTo(args);
        }

        private void SetupNewView()
        {
            StoreFeed = storeViewModel.SelectedFeed;
            EpisodeDownloadCount = DefaultEpisodeDownloadCount;
            saveSubscriptionCommand.FireCanExecuteChanged();
        }

        private async Task LoadSubscription(Guid subscriptionId)
        {
            // Both requests are started before waiting, so they can run at the same time.
            Task<Subscription> getSubscription = this.subscriptionService.GetSubscription(subscriptionId);
            Task<Feed> getFeed = this.feedCache.GetFeedDetails(subscriptionId);

            // No-op (except to catch exceptions)
            await TaskEx.WhenAll(getSubscription, getFeed);

            // Result is read only after WhenAll has completed, so it does not block.
            this.Subscription = getSubscription.Result;
            this.Feed = getFeed.Result;

            // No subscription stored under this id: falls back to the new-subscription setup from
            // the store's selected feed, keeping the id from the parameters.
            if (this.subscription == null)
            {
                SetupNewView();
            }
            else
            {
                // Shows the subscription's stored count instead of the default of 3.
                EpisodeDownloadCount = this.subscription.SynchronizedEpisodeCount;
                saveSubscriptionCommand.FireCanExecuteChanged();
            }
        }

        public ICommand SaveSubscriptionCommand
        {
            get
            {
                return saveSubscriptionCommand;
            }
        }

        public ICommand SettingsCommand
        {
            get
            {
                // Created on first access and reused afterwards.
                return settingsCommand
                    ?? (settingsCommand = new DelegateCommand(OnShowSettings));
            }
        }

        private void OnShowSettings()
        {
            this.Navigate(ViewUris.Settings, TransitionHint.UnrelatedSection);
        }

        private async void OnSaveSubscription()
        {
            // AllowDataEntry is raised inside the scope and again after disposal, so bindings and
            // the command see the state both while loading and after it.
            using (this.StartLoading(PhoneCommonStrings.Statuses.LoadingLabel))
            {
                this.OnPropertyChanged("AllowDataEntry");
                this.saveSubscriptionCommand.FireCanExecuteChanged();
                try
                {
                    if (this.subscription == null)
                    {
                        // A new subscription needs the real feed URI from the store provider,
                        // cancellable through the current navigation's token.
                        Uri feedUri = await this.storeFeed.StoreProvider.GetFeedUri(
                            this.storeFeed, this.cancellationToken.Token);

                        var newSubscription = new Subscription(feedUri)
                        {
                            Guid = this.subscriptionId,
                            NewestFirst = true,
                            SynchronizedEpisodeCount = this.episodeDownloadCount,
                            Title = this.storeFeed.Title,
                            Author = this.storeFeed.Author,
                            ImageUri = this.storeFeed.ImageUri,
                            Credential = this.storeFeed.Credential
                        };
                        // The field takes the subscription returned by the service, not the object
                        // built above.
                        this.subscription = await this.subscriptionService.CreateSubscription(
                            newSubscription);
                    }
                    else
                    {
                        this.subscription.SynchronizedEpisodeCount = this.episodeDownloadCount;
                        await this.subscriptionService.UpdateSubscription(this.subscription);
                    }

                    // Reached only when create or update succeeded; any exception instead shows
                    // its message in a message box and the page stays open.
                    this.navigationService.GoBack();
                }
                catch (Exception exc)
                {
                    this.messenger.Post<ShowMessageBox>(
                        new ShowMessageBox(exc.Message, Strings.FeedLoadErrorTitle));
                }
            }

            this.OnPropertyChanged("AllowDataEntry");
            this.saveSubscriptionCommand.FireCanExecuteChanged();
        }

        public bool AllowDataEntry
        {
            get
            {
                // True when there is no progress indicator or it is hidden.
                return this.ProgressIndicator == null || !this.ProgressIndicator.IsVisible;
            }
        }

        public string[] EpisodeDownloadOptions
        {
            get
            {
                // Six choices, 0 through 5, as text; a new array is built on each get.
                return new string[] {
                "0", "1", "2", "3", "4", "5"
            };
            }
        }

        public short EpisodeDownloadCount
        {
            get
            {
                return this.episodeDownloadCount;
            }
            set
            {
                this.episodeDownloadCount = value;
                this.OnPropertyChanged("EpisodeDownloadCount");
            }
        }
    }
}
