/*
 * Drives the feed details page for one subscription. It loads the subscription and its cached
 * feed, then shows two episode lists: locally kept episodes and the remote feed's episodes.
 * OnNavigatedTo reads the subscription id and calls LoadFeed, which either fills the cached list
 * or starts LoadRemoteFeed; when no local feed exists, LoadRemoteFeed first caches the store's
 * selected feed. Messenger handlers rebuild the cached list after a sync or a cancel, and re-sync
 * when this subscription changes. Feed, Subscription, subscriptionId and lists are shared mutable
 * state across these async paths, and most commands are created lazily on first access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Resources;
using Selrolia.WindowsPhone.Views;
using Microsoft.Phone.Controls;
using DelegateCommand = Selrolia.WindowsPhone.Infrastructure.DelegateCommand;
using PhoneCommonStrings = Selrolia.PhoneCommon.Strings;

namespace Selrolia.WindowsPhone.ViewModels
{
	public class FeedDetailsViewModel : ViewModelBase
	{
		/// <summary>
		/// Passed to feedLoader.LoadFeed as the episode limit for the remote list.
		/// </summary>
		private const int MaxDisplayEpisodeCount = 1000;
		private readonly IFeedLoader feedLoader;
		private readonly IMessenger messenger;
		private readonly INavigationService navigationService;
		private readonly IFeedCache feedCache;
		private readonly ISubscriptionService subscriptionService;

		/// <summary>
		/// Set from the navigation parameter or from a cached streaming feed; pinning,
		/// unsubscribing, settings and FeedSynchronized matching all key on it.
		/// </summary>
		private Guid subscriptionId;
		private Feed feed;

		private DelegateCommand seriesSettingsCommand;
		private ICommand unsubscribeCommand;
		private ICommand expandRemoteEpisodesCommand;
		private ICommand expandLocalEpisodesCommand;
		private DelegateCommand synchronizeFeedCommand;
		private readonly StoreViewModel storeViewModel;
		private readonly IUpdatableCommand episodeDetailsCommand;
		private readonly IUpdatableCommand playEpisodeCommand;
		private readonly ICollection<NamedCommand> episodeCommands;
		private DelegateCommand pinToStartCommand;
		private ObservableCollection<ListViewModel<EpisodeDetailsViewModel>> lists;

		/// <summary>
		/// Registers the message handlers and builds the shared episode commands; the cached list
		/// starts in Loading, and Lists stays null until LoadFeed runs.
		/// </summary>
		public FeedDetailsViewModel(INavigationService navigationService, IFeedCache feedCache, IFeedLoader feedLoader,
			IMessenger messenger, ISubscriptionService subscriptionService, StoreViewModel storeViewModel)
			: base(navigationService)
		{
			this.navigationService = navigationService;
			this.feedCache = feedCache;
			this.feedLoader = feedLoader;
			this.messenger = messenger;
			this.subscriptionService = subscriptionService;
			this.storeViewModel = storeViewModel;

			this.messenger.Subscribe<SubscriptionCreated>(OnSubscriptionCreated);
			this.messenger.Subscribe<SubscriptionChanged>(OnSubscriptionChanged);
			this.messenger.Subscribe<FeedSynchronized>(OnFeedSynchronized);
			this.messenger.Subscribe<CancelDownloads>(OnCancelDownloads);

			this.episodeDetailsCommand = new DelegateCommand<EpisodeDetailsViewModel>(OnEpisodeDetails);
			this.playEpisodeCommand = new DelegateCommand<EpisodeDetailsViewModel>(OnPlayEpisode);
			this.episodeCommands = CreateEpisodeCommands();

			// Expanding the cached list re-runs PopulateCachedEpisodes against the current Feed.
			CachedEpisodes = new ListViewModel<EpisodeDetailsViewModel>(Strings.SynchronizedLabel, ExpandLocalEpisodesCommand);
			CachedEpisodes.State = ListLoadState.Loading;

			RemoteEpisodes = new ListViewModel<EpisodeDetailsViewModel>(Strings.FeedLabel, ExpandRemoteEpisodesCommand);
		}

		/// <summary>
		/// Every episode view model shares these five commands, and each guard picks which apply to
		/// an episode's state; for example, a complete, unplayed episode offers Mark as played and
		/// Delete but not Mark as unplayed or Cancel, while Download appears only when
		/// DownloadReason is None.
		/// </summary>
		private ICollection<NamedCommand> CreateEpisodeCommands()
		{
			return new[]
			{
				CreateEpisodeNamedCommand(Strings.DownloadAction, OnDownloadEpisode,
					vm => vm.Episode.DownloadReason == DownloadReason.None),
				CreateEpisodeNamedCommand(Strings.MarkAsPlayedAction, OnTogglePlayed,
					vm => vm.Episode.DownloadStatus == DownloadStatus.Complete && !vm.Episode.Played),
				CreateEpisodeNamedCommand(Strings.MarkAsUnplayedAction, OnTogglePlayed,
					vm => vm.Episode.DownloadStatus == DownloadStatus.Complete && vm.Episode.Played),
				CreateEpisodeNamedCommand(PhoneCommonStrings.Actions.DeleteAction, OnDeleteEpisode,
					vm => vm.Episode.DownloadStatus == DownloadStatus.Complete),
				CreateEpisodeNamedCommand(PhoneCommonStrings.Actions.CancelAction, OnCancelDownload,
					vm => vm.Episode.DownloadStatus == DownloadStatus.Pending || vm.Episode.DownloadStatus == DownloadStatus.Active),
			};
		}

		private NamedCommand CreateEpisodeNamedCommand(string text, Action<EpisodeDetailsViewModel> action, Func<EpisodeDetailsViewModel, bool> canExecuteFunc)
		{
			// The null check runs first, so the per-command guards never see a null view model.
			return new NamedCommand(text, new DelegateCommand<EpisodeDetailsViewModel>(action, vm => vm != null && canExecuteFunc(vm)));
		}

		protected override bool CanHandleNavigation(Uri uri)
		{
			// The feed details URI carries the subscription id in its query, so it is compared
			// without the query; the episode details URI must match exactly.
			return uri.RemoveQuery() == ViewUris.FeedDetailsBase || uri == ViewUris.EpisodeDetails;
		}

		protected override void OnNavigatedTo(NavigationEventArgs args)
		{
			// CanPinToStart queries the tile through the messenger, so re-evaluating on each
			// arrival picks up the current tile state.
			this.PinToStartCommand.FireCanExecuteChanged();

			if (args.Uri == ViewUris.EpisodeDetails)
			{
				// We were removed from the back stack. Go back.
				if (this.SelectedEpisode == null)
				{
					this.navigationService.GoBack();
				}
				// Arriving at episode details never reloads the feed.
				return;
			}

			// Don't reload a fresh subscription or any subscription on back.
			if (args.NavigationMode != NavigationMode.New && this.Feed != null)
				return;

			// Without this parameter nothing is loaded and the current lists stay as they are.
			if (this.navigationService.SourceParams.ContainsKey("subscriptionId"))
			{
				// A malformed value makes the Guid constructor throw before LoadFeed starts.
				this.subscriptionId = new Guid(this.navigationService.SourceParams["subscriptionId"]);
				LoadFeed(subscriptionId);
			}
		}

		/// <summary>
		/// Async void, so callers do not wait; any exception ends with the cached list in Error
		/// rather than propagating.
		/// </summary>
		private async void LoadFeed(Guid subscriptionId)
		{
			try
			{
				// Clears the previous feed's state so stale episodes are not shown while the new
				// one loads.
				Subscription = null;
				Feed = null;
				this.CachedEpisodes.Clear();
				this.RemoteEpisodes.Clear();
				CachedEpisodes.State = ListLoadState.Loading;

				// An empty id skips both lookups and leaves Feed null, so the remote path below
				// must rely on storeViewModel.SelectedFeed.
				if (subscriptionId != Guid.Empty)
				{
					Subscription = await this.subscriptionService.GetSubscription(subscriptionId);

					Feed = await this.feedCache.GetFeedDetails(subscriptionId);

					// With no feed, no subscription and no store selection there is nothing to
					// show, so the page leaves.
					if (Feed == null && Subscription == null && storeViewModel.SelectedFeed == null)
					{
						this.navigationService.GoBackOrGoHome(ViewUris.SubscriptionList);
						return;
					}
				}

				// Starts with only the remote list; the cached list is inserted at index 0 later,
				// once it is known to apply.
				Lists = new ObservableCollection<ListViewModel<EpisodeDetailsViewModel>>();
				lists.Add(RemoteEpisodes);

				// With no cached episodes, the cached list is marked loaded but empty and the
				// remote feed is fetched at once; otherwise the remote list loads only through
				// ExpandRemoteEpisodesCommand.
				if (Feed == null || Feed.Episodes.Count == 0)
				{
					this.CachedEpisodes.State = ListLoadState.Loaded;
					LoadRemoteFeed();
				}
				else
				{
					PopulateCachedEpisodes();
				}

				this.PinToStartCommand.FireCanExecuteChanged();
			}
			catch (Exception)
			{
				CachedEpisodes.State = ListLoadState.Error;
			}
		}

		/// <summary>
		/// Rebuilds the cached list from a clone of Feed.Episodes rather than the live collection.
		/// It expects Feed and lists to be set.
		/// </summary>
		private void PopulateCachedEpisodes()
		{
			CachedEpisodes.Clear();
			CachedEpisodes.AddRange(CreateCachedEpisodeViewModels(Feed.Episodes.SafeClone()).ToList());
			CachedEpisodes.State = ListLoadState.Loaded;

			// Have to add this here, because we know if we need local episodes.
			if (lists.Count == 1)
				lists.Insert(0, CachedEpisodes);
		}

		/// <summary>
		/// If there is no local feed, resolves the store item's feed URI, caches it as a streaming
		/// feed and adopts its subscription id. It then fetches up to MaxDisplayEpisodeCount
		/// episodes from FeedDescriptor for the remote list.
		/// </summary>
		private async void LoadRemoteFeed()
		{
			try
			{
				RemoteEpisodes.State = ListLoadState.Loading;

				// If there was no local feed, then use the store.
				if (Feed == null && storeViewModel.SelectedFeed != null)
				{
					// Make sure options aren't shown when subscribing.
					using (SeriesSettingsCommand.DisableCanExecute())
					{
						var selectedFeed = storeViewModel.SelectedFeed;
						// The resolved URI is written to the store item before AsFeed, so the
						// converted feed carries it.
						selectedFeed.FeedUri = await storeViewModel.SelectedFeed.StoreProvider.GetFeedUri(storeViewModel.SelectedFeed, CancellationToken.None);
						Feed = storeViewModel.SelectedFeed.AsFeed();
						// The cached feed that is returned replaces the converted one and supplies
						// the SubscriptionId used below.
						Feed = await feedCache.CacheStreamingFeed(Feed);

						subscriptionId = Feed.SubscriptionId;

						Subscription = await subscriptionService.GetSubscription(Feed.SubscriptionId);

						// Subscription will be null if they unsubscribe and we get a remote update.
						if (Subscription != null)
						{
							// Reset to None rather than Loaded, since no cached episodes were
							// loaded on this path.
							CachedEpisodes.State = ListLoadState.None;

							// Insert the subscribed episodes now, but only if we didn't earlier (like the load feed did).
							if (lists.Count == 1)
								lists.Insert(0, CachedEpisodes);
						}

						// IsSubscribed is derived from Subscription, which raises no change
						// notification itself.
						OnPropertyChanged("IsSubscribed");
					}
				}

				// The fetched feed is used only for the remote list and is not assigned to Feed.
				var feed = await feedLoader.LoadFeed(FeedDescriptor.Source, FeedDescriptor.Credential, MaxDisplayEpisodeCount);
				feed.SubscriptionId = this.subscriptionId;

				RemoteEpisodes.Clear();
				RemoteEpisodes.AddRange(await CreateRemoteEpisodeViewModels(feed.Episodes.SafeClone()).ToListAsync());
				RemoteEpisodes.State = ListLoadState.Loaded;
			}
			catch (Exception)
			{
				RemoteEpisodes.State = ListLoadState.Error;
			}
		}

		/// <summary>
		/// Only episodes kept for a reason other than None, and not cancelled, count as cached.
		/// </summary>
		private IEnumerable<EpisodeDetailsViewModel> CreateCachedEpisodeViewModels(ICollection<Episode> episodes)
		{
			return
				episodes.Where(e => e.DownloadStatus != DownloadStatus.Cancelled &&
					e.DownloadReason != DownloadReason.None).Select(CreateEpisodeViewModel);
		}

		private IEnumerable<EpisodeDetailsViewModel> CreateRemoteEpisodeViewModels(ICollection<Episode> episodes)
		{
			return episodes.Select(CreateEpisodeViewModel);
		}

		private EpisodeDetailsViewModel CreateEpisodeViewModel(Episode episode)
		{
			return new EpisodeDetailsViewModel(episode, messenger, episodeDetailsCommand, playEpisodeCommand, episodeCommands);
		}

		/// <summary>
		/// The commands are invalidated before the save is awaited, so the played and unplayed
		/// actions swap immediately in the menu.
		/// </summary>
		private async void OnTogglePlayed(EpisodeDetailsViewModel model)
		{
			model.Episode.Played = !model.Episode.Played;
			model.InvalidateAvailableCommands();

			await this.feedCache.UpdateFeedStatus(model.Episode.Feed);
		}

		private void OnDeleteEpisode(EpisodeDetailsViewModel model)
		{
			// Result is read right after Post, so the handler is expected to fill it before Post
			// returns.
			var msg = new ShowMessageBox(Strings.DeleteConfirmationMessage, Strings.DeleteConfirmationTitle, MessageBoxButton.OKCancel);
			this.messenger.Post(msg);

			if (msg.Result == MessageBoxResult.OK)
			{
				this.messenger.Post(new DeleteEpisode(model.Episode));

				PopulateCachedEpisodes();

				// Unwinds the back stack to this page, which removes an open episode details page.
				this.navigationService.GoBackTo(u => ViewUris.FeedDetailsBase == u.RemoveQuery());
			}
		}


		private void OnCancelDownload(EpisodeDetailsViewModel model)
		{
			this.messenger.Post(new CancelDownloads(new[] { model.Episode }));
		}

		/// <summary>
		/// Any CancelDownloads message, whether posted here or elsewhere, rebuilds the cached list.
		/// </summary>
		private void OnCancelDownloads(CancelDownloads message)
		{
			PopulateCachedEpisodes();
		}

		/// <summary>
		/// Remote list episodes belong to a separate feed object, so the episode is matched by Uri
		/// into the local feed under SyncRoot, or cloned into it if it is absent. It is then pinned
		/// offline and either persisted or queued for download, before a subscription is ensured
		/// and the cached list is rebuilt.
		/// </summary>
		private async void OnDownloadEpisode(EpisodeDetailsViewModel model)
		{
			var episode = model.Episode;

			if (episode.Feed != feed)
			{
				// Awaited before taking the lock, because an await cannot occur inside a lock
				// block.
				var subscription = await subscriptionService.GetSubscription(feed.SubscriptionId);

				lock (feed.SyncRoot)
				{
					var local = feed.Episodes.FirstOrDefault(e => e.Uri == episode.Uri);

					if (local == null)
					{
						// Clone immediately to avoid merging later and being left with two copies of the same episode.
						episode = model.Episode.Clone();
						episode.Feed = feed;

						feed.Episodes.Add(episode);

						feed.Episodes.Sort(subscription);
					}
					else
					{
						episode = local;
						// Re-sort (even if already in place), to change the settings if changed.
						feed.Episodes.Sort(subscription);
					}
				}
			}

			episode.DownloadReason = DownloadReason.PinnedToOffline;

			// The episode is already being downloaded. Don't throw an exception, just update the DB.
			if (episode.DownloadStatus == DownloadStatus.Pending || episode.DownloadStatus == DownloadStatus.Active || episode.DownloadStatus == DownloadStatus.Complete)
			{
				await feedCache.UpdateFeedStatus(episode.Feed);
			}
			else
			{
				// Entering 'Pending' handles the DB synchronizations too.
				this.messenger.Post(new DownloadEpisode(episode));
			}

			// Make sure we can synchronize after downloading if we never downloaded before.
			await EnsureSubscription();

			PopulateCachedEpisodes();
			OnPropertyChanged("IsSubscribed");
		}

		/// <summary>
		/// Creates a subscription from Feed only when none exists, then syncs so the downloaded
		/// series gets its latest episodes.
		/// </summary>
		private async Task EnsureSubscription()
		{
			if (this.Subscription == null)
			{
				Subscription = await subscriptionService.CreateSubscription(Feed.CreateSubscription(0));
				
				OnPropertyChanged("IsSubscribed");

				// Sync the latest episodes after downloading a random series.
				await SynchronizeFeed();
			}
		}

		public Feed Feed
		{
			get { return this.feed; }
			// Also raises IsSubscribed, so bindings re-read it whenever the feed changes.
			set
			{
				feed = value;
				OnPropertyChanged("Feed");
				OnPropertyChanged("IsSubscribed");
			}
		}

		private void OnPlayEpisode(EpisodeDetailsViewModel model)
		{
			if (model.Episode.CanPlay)
				this.messenger.Post(new PlayEpisode(model.Episode, this.feed));
		}

		public DelegateCommand SynchronizeFeedCommand
		{
			// The async lambda returns to the command before the sync finishes.
			get { return synchronizeFeedCommand ?? (synchronizeFeedCommand = new DelegateCommand(async () => await SynchronizeFeed())); }
		}

		/// <summary>
		/// Exceptions from Synchronize are discarded; the using blocks still clear the loading
		/// status and re-enable the command.
		/// </summary>
		private async Task SynchronizeFeed()
		{
			using (StartLoading(Strings.SynchronizingStatus))
			// Don't re-enter sync.
			using (SynchronizeFeedCommand.DisableCanExecute())
			{
				try
				{
					await feedCache.Synchronize(Subscription, SynchronizeOptions.Remote);
				}
				catch (Exception)
				{
				}
			}
		}

		private async void OnSubscriptionChanged(SubscriptionChanged message)
		{
			// Only a change to this page's subscription triggers a sync.
			if (Subscription != null && message.Subscription.Guid == Subscription.Guid)
				await SynchronizeFeed();
		}

		private async void OnSubscriptionCreated(SubscriptionCreated message)
		{
			// Matches by Source because this page may be showing a feed that had no subscription
			// until now.
			if (FeedDescriptor != null && FeedDescriptor.Source == message.Subscription.Source)
			{
				Subscription = message.Subscription;
				OnPropertyChanged("IsSubscribed");

				await SynchronizeFeed();
			}
		}

		private void OnFeedSynchronized(FeedSynchronized feedSynchronized)
		{
			// Compared with subscriptionId, which is set even before Subscription is loaded.
			if (feedSynchronized.Subscription.Guid == this.subscriptionId)
				PopulateCachedEpisodes();
		}

		private void OnEpisodeDetails(EpisodeDetailsViewModel episodeDetails)
		{
			// OnNavigatedTo checks SelectedEpisode when the episode details URI arrives.
			SelectedEpisode = episodeDetails;

			// Redirect uncached episodes to the Downloads page to start download process.
			if (!episodeDetails.Episode.CanPlay)
			{
				Navigate(ViewUris.Downloads, TransitionHint.NewItem);
			}
			else
			{
				Navigate(ViewUris.EpisodeDetails, TransitionHint.ItemDetails);
			}
		}

		public ICommand ExpandLocalEpisodesCommand
		{
			get { return expandLocalEpisodesCommand ?? (expandLocalEpisodesCommand = new DelegateCommand(PopulateCachedEpisodes)); }
		}

		public ICommand ExpandRemoteEpisodesCommand
		{
			get { return expandRemoteEpisodesCommand ?? (expandRemoteEpisodesCommand = new DelegateCommand(OnExpandRemoteEpisodes)); }
		}

		private void OnExpandRemoteEpisodes()
		{
			LoadRemoteFeed();
		}

		public DelegateCommand PinToStartCommand
		{
			get { return pinToStartCommand ?? (pinToStartCommand = new DelegateCommand(OnPinToStart, CanPinToStart)); }
		}

		private async void OnPinToStart()
		{
			// Pinning needs a subscription, so one is created and synced first when missing.
			await EnsureSubscription();
			var msg = new PinToStart(subscriptionId);
			messenger.Post(msg);
		}

		/// <summary>
		/// False without a feed; otherwise pinning is offered only when the tile query reports it
		/// is not already pinned.
		/// </summary>
		private bool CanPinToStart()
		{
			if (feed == null)
				return false;

			var msg = new QueryLiveTile(subscriptionId);
			messenger.Post(msg);

			return !msg.IsPinned;
		}

		public ICommand UnsubscribeCommand
		{
			get { return unsubscribeCommand ?? (unsubscribeCommand = new DelegateCommand(OnUnsubscribe)); }
		}

		private void OnUnsubscribe()
		{
			var msg = new ShowMessageBox(Strings.DeleteConfirmationMessage, Strings.DeleteConfirmationTitle, MessageBoxButton.OKCancel);
			this.messenger.Post(msg);

			// The confirmation reuses the delete prompt; after confirming, the page goes back once
			// the unsubscribe is requested.
			if (msg.Result == MessageBoxResult.OK)
			{
				subscriptionService.Unsubscribe(subscriptionId);
				this.navigationService.GoBack();
			}
		}

		public DelegateCommand SeriesSettingsCommand
		{
			get { return seriesSettingsCommand ?? (seriesSettingsCommand = new DelegateCommand(OnEditSeriesSettings)); }
		}

		private void OnEditSeriesSettings()
		{
			Navigate(ViewUris.EditSubscriptionSettings(this.subscriptionId), TransitionHint.NewItem);
		}

		public ObservableCollection<ListViewModel<EpisodeDetailsViewModel>> Lists
		{
			get { return this.lists; }
			private set
			{
				lists = value;
				OnPropertyChanged("Lists");
			}
		}

		public ListViewModel<EpisodeDetailsViewModel> CachedEpisodes { get; set; }
		public ListViewModel<EpisodeDetailsViewModel> RemoteEpisodes { get; set; }
		public EpisodeDetailsViewModel SelectedEpisode { get; set; }
		public Subscription Subscription { get; set; }

		/// <summary>
		/// Derived, so every assignment to Subscription is followed by a manual IsSubscribed
		/// notification.
		/// </summary>
		public bool IsSubscribed
		{
			get { return Subscription != null; }
		}

		public IFeedDescriptor FeedDescriptor
		{
			// Prefers Feed, then Subscription, then the store selection, and yields null when all
			// three are null.
			get { return (IFeedDescriptor)Feed ?? (IFeedDescriptor)Subscription ?? storeViewModel.SelectedFeed; }
		}
	}
}
