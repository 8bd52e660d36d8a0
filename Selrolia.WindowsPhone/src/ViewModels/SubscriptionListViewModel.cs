/*
 * Keeps a title-sorted list of subscriptions, split into audio and video lists for display, plus
 * commands for navigation, syncing, pinning, cache deletion and unsubscribing. The constructor
 * creates the two empty lists, registers message handlers and starts a load that replaces
 * allSubscriptions and refills both lists. Later messages either reload everything (a new
 * subscription), remove one entry from all three collections, or refresh one item's status. The
 * pin and delete commands post a message and then read their answer back from that same message
 * object, so they depend on a handler filling it in during Post.
 */
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.ViewModels;
using System.Collections.Generic;
using Selrolia.WindowsPhone.Resources;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Strings = Selrolia.WindowsPhone.Resources.Strings;

namespace Selrolia.WindowsPhone.ViewModels
{
	public class SubscriptionListViewModel : ViewModelBase
	{
		private IFeedCache feedCache;
		private INavigationService navigationService;
		private List<SubscriptionSummaryModel> allSubscriptions;
		private ListViewModel<SubscriptionSummaryModel> audioSubscriptions;
		private ListViewModel<SubscriptionSummaryModel> videoSubscriptions;
		private ISubscriptionService subscriptionService;
		private ICommand feedDetailsCommand;
		private ICommand settingsCommand;
		private ICommand viewDataUsageCommand;
		private ICommand viewAgentLogCommand;
		private ICommand deleteAllCacheCommand;
		private DelegateCommand pinToStartCommand;
		private DelegateCommand synchronizeAllCommand;
		private ICommand unsubscribeCommand;
		private DelegateCommand<SubscriptionSummaryModel> pinFeedToStartCommand;
		private ListLoadState state;
        private IMessenger messenger;

		public SubscriptionListViewModel(
			INavigationService navigationService,
			IFeedCache feedCache,
			ISubscriptionService subscriptionService,
            IMessenger messenger)
			: base(navigationService)
		{
            this.navigationService = navigationService;
			this.feedCache = feedCache;
			this.subscriptionService = subscriptionService;
            this.messenger = messenger;

			// Both lists must exist before LoadData runs, because LoadDataAsync clears them at
			// once and would otherwise dereference null.
			this.audioSubscriptions = new ListViewModel<SubscriptionSummaryModel>(null, null);
			this.videoSubscriptions = new ListViewModel<SubscriptionSummaryModel>(null, null);

            messenger.Subscribe<SubscriptionRemoved>(OnSubscriptionDeleted);
			messenger.Subscribe<SubscriptionCreated>(OnSubscriptionCreated);
			messenger.Subscribe<EpisodeDownloaded>(OnEpisodeDownloaded);
			messenger.Subscribe<FeedStateChanged>(OnFeedStateChanged);

			// Fire-and-forget: the constructor returns while the lists are still in the Loading
			// state.
			this.LoadData();
		}

		/// <summary>
		/// Re-raises CanExecuteChanged so bound controls query CanPinToStart and CanPinFeedToStart
		/// again, which posts fresh QueryLiveTile messages; the null checks cover commands that no
		/// one has read yet, since they are created on first access.
		/// </summary>
		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs args)
		{
			if (this.pinToStartCommand != null)
			{
				this.pinToStartCommand.FireCanExecuteChanged();
			}

			if (this.pinFeedToStartCommand != null)
			{
				this.pinFeedToStartCommand.FireCanExecuteChanged();
			}
		}

		/// <summary>
		/// Reloads everything rather than inserting one item, so sort order and the audio/video
		/// split come only from LoadDataAsync.
		/// </summary>
		private void OnSubscriptionCreated(SubscriptionCreated message)
		{
			this.LoadData();
		}

		/// <summary>
		/// Each collection is searched on its own by SubscriptionId, so an id that is not found in
		/// one of them leaves that one unchanged.
		/// </summary>
		private void OnSubscriptionDeleted(SubscriptionRemoved message)
		{
			var removed = allSubscriptions.FirstOrDefault(x => x.SubscriptionId == message.SubscriptionId);

			if (removed != null)
			{
				this.allSubscriptions.Remove(removed);
			}

			removed = this.AudioSubscriptions.FirstOrDefault(s => s.SubscriptionId == message.SubscriptionId);

			if (removed != null)
			{
				this.AudioSubscriptions.Remove(removed);
			}

			removed = this.VideoSubscriptions.FirstOrDefault(s => s.SubscriptionId == message.SubscriptionId);

			if (removed != null)
			{
				this.VideoSubscriptions.Remove(removed);
			}
		}

		/// <summary>
		/// Matches on Subscription.Guid and notifies only the first match; does nothing until the
		/// first load has assigned allSubscriptions.
		/// </summary>
		private void RefreshFeedStatus(Guid subscriptionId)
		{
			if (allSubscriptions != null)
			{
				var model = allSubscriptions.FirstOrDefault(x => x.Subscription.Guid == subscriptionId);

				if (model != null)
				{
					model.FireStatusChanged();
				}
			}
		}

		/// <summary>
		/// async void wrapper, so the constructor and message handlers can start a load without
		/// awaiting it.
		/// </summary>
		private async void LoadData()
		{
			await this.LoadDataAsync();
		}

		private async Task LoadDataAsync()
		{
			// Clearing first means the lists show as empty and loading while the service call is
			// pending.
			this.AudioSubscriptions.Clear();
			this.AudioSubscriptions.State = ListLoadState.Loading;

			this.VideoSubscriptions.Clear();
			this.VideoSubscriptions.State = ListLoadState.Loading;

			var subscriptions = await this.subscriptionService.GetSubscriptions();

			// Sorting happens before the split, so each list keeps title order; for example, audio
			// "B", video "A" and audio "C" give audio B, C and video A. Any media type other than
			// Audio or Video stays in allSubscriptions but shows in neither list.
			allSubscriptions = subscriptions
				.Select(subscription => new SubscriptionSummaryModel(this, subscription))
				.OrderBy(subscription => subscription.Title)
				.ToList();

			// Cleared again after the await because another load may have filled the lists in the
			// meantime; without this, overlapping loads would add the same items twice.
			this.AudioSubscriptions.Clear();
			this.AudioSubscriptions.AddRange(allSubscriptions.Where(m => m.Subscription.MediaType == MediaType.Audio));
			this.VideoSubscriptions.Clear();
			this.VideoSubscriptions.AddRange(allSubscriptions.Where(m => m.Subscription.MediaType == MediaType.Video));

			this.AudioSubscriptions.State = ListLoadState.Loaded;
			this.VideoSubscriptions.State = ListLoadState.Loaded;
		}

		private void OnFeedStateChanged(FeedStateChanged message)
		{
			this.RefreshFeedStatus(message.Feed.SubscriptionId);
		}

		private void OnEpisodeDownloaded(EpisodeDownloaded message)
		{
			this.RefreshFeedStatus(message.Episode.Feed.SubscriptionId);
		}

		/// <summary>
		/// Created on first read and cached in the field, so later reads return the same instance;
		/// the other cached commands follow this pattern.
		/// </summary>
		public ICommand FeedDetailsCommand
		{
			get
			{
				return this.feedDetailsCommand ??
					   (this.feedDetailsCommand = new DelegateCommand<SubscriptionSummaryModel>(this.OnShowSubscriptionDetails));
			}
		}

		public ICommand SettingsCommand
		{
			get
			{
				return this.settingsCommand ??
					   (this.settingsCommand =
						new DelegateCommand(() => this.Navigate(ViewUris.Settings, TransitionHint.UnrelatedSection)));
			}
		}

		public ICommand ViewDataUsageCommand
		{
			get
			{
				return this.viewDataUsageCommand ??
					   (this.viewDataUsageCommand =
						new DelegateCommand(() => this.navigationService.Navigate(ViewUris.DataUsage)));
			}
		}

		public ICommand ViewAgentLogCommand
		{
			get
			{
				return this.viewAgentLogCommand ??
					   (this.viewAgentLogCommand =
						new DelegateCommand(() => this.navigationService.Navigate(ViewUris.ViewAgentLog)));
			}
		}

		public ICommand DeleteAllCacheCommand
		{
			get
			{
				return this.deleteAllCacheCommand ??
					 (this.deleteAllCacheCommand = new DelegateCommand(this.OnDeleteAllCache));
			}
		}

		public DelegateCommand PinToStartCommand
		{
			get
			{
				return this.pinToStartCommand ??
					(this.pinToStartCommand = new DelegateCommand(this.OnPinToStart, this.CanPinToStart));
			}
		}

		public ICommand SynchronizeAllCommand
		{
			get
			{
				return this.synchronizeAllCommand ??
					   (this.synchronizeAllCommand = new DelegateCommand(this.OnSynchronizeAll));
			}
		}

		/// <summary>
		/// The using block keeps this command disabled until every feed has been tried.
		/// Subscriptions come fresh from the service rather than from allSubscriptions, and feeds
		/// are synchronized one after another in the order returned.
		/// </summary>
		private async void OnSynchronizeAll()
		{
			using (synchronizeAllCommand.DisableCanExecute())
			{
				var subscriptions = await this.subscriptionService.GetSubscriptions();

				foreach (var subscription in subscriptions)
				{
					var title = subscription.Title;
					// Each feed gets its own loading indicator with its title; an exception from
					// one feed is swallowed so the remaining feeds still synchronize.
					using (this.StartLoading(string.Format(Strings.SynchronizingFeedStatus, title)))
					{
						try
						{
							await this.feedCache.Synchronize(subscription, SynchronizeOptions.SkipPendingSynchronization);
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Passes no feed id, unlike OnPinFeedToStart, which passes the subscription's Guid.
		/// </summary>
		private void OnPinToStart()
		{
			this.messenger.Post(new PinToStart(null));
		}

		/// <summary>
		/// IsPinned is read from the message after Post returns, so a handler must set it
		/// synchronously; if none does, the result depends on the message's default.
		/// </summary>
		private bool CanPinToStart()
		{
			var message = new QueryLiveTile(null);
			this.messenger.Post(message);

			return !message.IsPinned;
		}

		private void OnDeleteAllCache()
		{
			this.feedCache.DeleteAllData();
		}

		private void OnShowSubscriptionDetails(SubscriptionSummaryModel subscriptionViewModel)
		{
			this.Navigate(ViewUris.FeedDetails(subscriptionViewModel.SubscriptionId), TransitionHint.ItemDetails);
		}

		public ICommand UnsubscribeCommand
		{
			get
			{
				return this.unsubscribeCommand ??
					   (this.unsubscribeCommand = new DelegateCommand<SubscriptionSummaryModel>(this.OnDeleteSubscription));
			}
		}

		public DelegateCommand<SubscriptionSummaryModel> PinFeedToStartCommand
		{
			get
			{
				return this.pinFeedToStartCommand ??
					   (this.pinFeedToStartCommand =
						new DelegateCommand<SubscriptionSummaryModel>(this.OnPinFeedToStart, this.CanPinFeedToStart));
			}
		}

		private void OnPinFeedToStart(SubscriptionSummaryModel model)
		{
			this.messenger.Post(new PinToStart(model.Subscription.Guid));
		}

		/// <summary>
		/// A null parameter or subscription disables the command without posting a query.
		/// </summary>
		private bool CanPinFeedToStart(SubscriptionSummaryModel model)
		{
			if (model == null || model.Subscription == null)
			{
				return false;
			}

			var message = new QueryLiveTile(model.Subscription.Guid);
			messenger.Post(message);

			return !message.IsPinned;
		}

		/// <summary>
		/// The dialog's answer is read back from the message after Post. This method does not touch
		/// the lists; they change only when a SubscriptionRemoved message reaches
		/// OnSubscriptionDeleted.
		/// </summary>
		private void OnDeleteSubscription(SubscriptionSummaryModel subscriptionViewModel)
		{
			var message = new ShowMessageBox(Strings.DeleteConfirmationMessage, Strings.DeleteConfirmationTitle, MessageBoxButton.OKCancel);
			this.messenger.Post(message);

			if (message.Result == MessageBoxResult.OK)
			{
				this.subscriptionService.Unsubscribe(subscriptionViewModel.SubscriptionId);
			}
		}

		/// <summary>
		/// This class assigns the backing fields directly, so these setters, which raise
		/// PropertyChanged, only run when outside code replaces a list.
		/// </summary>
		public ListViewModel<SubscriptionSummaryModel> AudioSubscriptions
		{
			get
			{
				return audioSubscriptions;
			}

			set
			{
				audioSubscriptions = value;
				this.OnPropertyChanged("AudioSubscriptions");
			}
		}

		public ListViewModel<SubscriptionSummaryModel> VideoSubscriptions
		{
			get
			{
				return videoSubscriptions;
			}

			set
			{
				videoSubscriptions = value;
				this.OnPropertyChanged("VideoSubscriptions");
			}
		}

		/// <summary>
		/// Unlike the other commands, this one is not cached: a new instance is built on every
		/// read.
		/// </summary>
		public ICommand NewSubscriptionCommand
		{
			get
			{
				return new DelegateCommand(
					() => this.Navigate(ViewUris.Store, TransitionHint.NewItem));
			}
		}

		/// <summary>
		/// This class never assigns this property; load progress is tracked on each list's own
		/// State instead.
		/// </summary>
		public ListLoadState State
		{
			get
			{
				return this.state;
			}

			set
			{
				this.state = value;
				this.OnPropertyChanged("State");
			}
		}
	}
}
