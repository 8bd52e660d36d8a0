/*
 * Drives the store search page. On each navigation it reads a "mode" parameter to choose between
 * the default store provider and a custom feed provider. SearchCommand then builds a
 * RemoteListViewModel that pulls results from that provider. UpdateSearchHintCommand fetches
 * suggestions in the background and drops any reply that a newer request has superseded. Choosing
 * a result puts it on the shared StoreViewModel and navigates to feed details. Result loads read
 * their token from a CancellationTokenSource that is cancelled and replaced when the page is left.
 */
using System;
using System.Collections.Generic;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Model;
using System.Windows.Input;
using Selrolia.WindowsPhone.Infrastructure;
using System.Threading;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Resources;
using PhoneCommonStrings = Selrolia.PhoneCommon.Strings;
using Selrolia.WindowsPhone.Views;
using Funq;

namespace Selrolia.WindowsPhone.ViewModels
{
  public class StoreSearchViewModel : StoreViewModelBase
  {
    private readonly IMessenger messenger;
    private readonly IStoreProviderFactory storeProviderFactory;
    private readonly StoreViewModel storeViewModel;
    private readonly INavigationService navigationService;
    private readonly IFeedCache feedCache;

    private IStoreProvider storeProvider;
    private StoreSearchMode mode;

    public StoreSearchViewModel(
      IStoreProviderFactory storeProviderFactory,
      IMessenger messenger,
      INavigationService navigationService,
      StoreViewModel storeViewModel,
      IFeedCache feedCache)
      : base(messenger, navigationService)
    {
      this.messenger = messenger;
      this.storeProviderFactory = storeProviderFactory;
      this.storeViewModel = storeViewModel;
      this.navigationService = navigationService;
      this.feedCache = feedCache;
    }

    public string Title { get; private set; }

    public RemoteListViewModel<StoreFeed> Audio
    {
      get { return audio; }
      set
      {
        audio = value;
        OnPropertyChanged("Audio");
      }
    }

    private CancellationTokenSource cancellationToken = new CancellationTokenSource();

    public StoreCategory Category
    {
      get { return category; }
      set
      {
        category = value;
        OnPropertyChanged("Category");
      }
    }

    public bool AreSearchHintsEnabled
    {
      get { return true; }
    }

    protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs args)
    {
      // A fresh source is created on every arrival, and a new navigation also clears the previous
      // search text and results.
      cancellationToken = new CancellationTokenSource();
      if (args.NavigationMode == System.Windows.Navigation.NavigationMode.New)
      {
        SearchText = string.Empty;
        Audio = null;
      }

      // Mode is recomputed on every arrival because the same page serves both store search and
      // feed URL entry.
      mode = GetSearchMode(navigationService.CurrentSourceParams);

      if (mode == StoreSearchMode.Search)
      {
        Title = Strings.StoreSearchTitle;
        storeProvider = storeProviderFactory.DefaultProvider;
      }
      else
      {
        Title = Strings.FeedUrlTitle;
        storeProvider = storeProviderFactory.CustomProvider;
      }
      // Title has a plain private setter, so its change is raised here by hand.
      OnPropertyChanged("Title");
      OnPropertyChanged("AreSearchHintsEnabled");

      base.OnNavigatedTo(args);
    }

    private StoreSearchMode GetSearchMode(IDictionary<string, string> parameters)
    {
      if (parameters.ContainsKey("mode"))
      {
        // Parsing ignores case, so "feed" maps to Feed; a value matching no member makes
        // Enum.Parse throw.
        return (StoreSearchMode) Enum.Parse(typeof (StoreSearchMode), parameters["mode"], true);
      }
      return StoreSearchMode.Search;
    }

    /// <summary>
    /// Passed to Search as a method group, so each load gets the token of whichever source is
    /// current at the moment it runs.
    /// </summary>
    private CancellationToken GetCancellationToken()
    {
      return cancellationToken.Token;
    }

    protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
    {
      // The old source is cancelled to stop pending loads, then replaced so later loads do not
      // start already cancelled.
      cancellationToken.Cancel();
      cancellationToken = new CancellationTokenSource();
      // Leaving with Back discards results and hints; other departures keep them for the return.
      if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
      {
        Audio = null;
        SearchHint = null;
      }
      base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Used in search mode; unlike the feed-mode handler, it also reports an error state through
    /// HandleStoreError.
    /// </summary>
    private void OnFeedsStateChanged(object sender, EventArgs e)
    {
      var vm = (IRemoteListViewModel)sender;
      if (vm.State == ListLoadState.Loading)
      {
        StartLoading(PhoneCommonStrings.Statuses.LoadingLabel);
      }
      else
      {
        StopLoading();
        if (vm.State == ListLoadState.Error)
        {
          HandleStoreError();
        }
      }
    }

    private void OnCustomFeedsStateChanged(object sender, EventArgs e)
    {
      var vm = (IRemoteListViewModel)sender;
      if (vm.State == ListLoadState.Loading)
      {
        StartLoading(PhoneCommonStrings.Statuses.LoadingLabel);
      }
      else
      {
        StopLoading();
      }
    }

    private void OnStoreFeedSelected(object sender, EventArgs e)
    {
      var feed = ((RemoteListViewModel<StoreFeed>)sender).SelectedItem;
      if (feed != null)
      {
        storeViewModel.SelectedFeed = feed;
        // Guid.Empty is passed because a store feed has no local id; the feed itself travels
        // through storeViewModel.
        Navigate(ViewUris.FeedDetails(Guid.Empty), TransitionHint.ItemDetails);
      }
    }

    public IList<string> SearchHint
    {
      get { return searchHint; }
      set
      {
        searchHint = value;
        OnPropertyChanged("SearchHint");
      }
    }

    public ICommand UpdateSearchHintCommand
    {
      get
      {
        return updateSearchHintCommand ?? (updateSearchHintCommand =
          new DelegateCommand<string>(OnUpdateSearchHint, (value) => !string.IsNullOrEmpty(value)));
      }
    }

    /// <summary>
    /// Each call cancels the previous hint request and keeps its own source locally. Typing "a"
    /// then "ab" cancels the "a" source, so a late "a" reply is dropped by the check below. Any
    /// failure other than cancellation turns hints off for this instance.
    /// </summary>
    private async void OnUpdateSearchHint(string value)
    {
      var localValue = value;

      if (searchHintsEnabled == false)
      {
        return;
      }

      if (searchHintCancellationToken != null)
      {
        searchHintCancellationToken.Cancel();
      }
      searchHintCancellationToken = new CancellationTokenSource();
      var localSearchHintCancellationToken = searchHintCancellationToken;

      IList<string> results = null;

      await TaskEx.Run(async () =>
        {
          try
          {
            results = await storeProvider.GetSearchHint(localValue, localSearchHintCancellationToken.Token);
          }
          catch (OperationCanceledException)
          {
          }
          catch (Exception)
          {
            results = new string[0];
            searchHintsEnabled = false;
          }
        });

      if (!localSearchHintCancellationToken.IsCancellationRequested)
      {
        SearchHint = results;
      }
    }

    public ICommand SearchCommand
    {
      get
      {
        return searchCommand ?? (searchCommand
          = new DelegateCommand<string>(OnSearch, (value) => !string.IsNullOrEmpty(value)));
      }
    }

    private void OnSearch(string value)
    {
      if (audio != null)
      {
        // Both handlers are removed because the mode may have changed since the old list was
        // wired.
        Audio.StateChanged -= OnFeedsStateChanged;
        Audio.StateChanged -= OnCustomFeedsStateChanged;
        Audio.SelectedItemChanged -= OnStoreFeedSelected;
      }
      Audio = new RemoteListViewModel<StoreFeed>(
        () => storeProvider.Search(value, StoreEpisodeOrder.SubscriptionRank, GetCancellationToken));

      Audio.SelectedItemChanged += OnStoreFeedSelected;
      if (mode == StoreSearchMode.Feed)
      {        
        Audio.StateChanged += OnCustomFeedsStateChanged;  
      }
      else
      {        
        Audio.StateChanged += OnFeedsStateChanged;
      }

      // Loading is started only after the handlers are attached, so they see the first state
      // change.
      Audio.LoadMore();
    }

    private RemoteListViewModel<StoreFeed> audio;

    public string SearchText
    {
      get { return searchText; }
      set
      {
        searchText = value;
        OnPropertyChanged("SearchText");
      }
    }

    private IList<string> searchHint;
    private ICommand updateSearchHintCommand;
    private CancellationTokenSource searchHintCancellationToken;
    private ICommand searchCommand;
    private StoreCategory category;
    private string searchText;
    /// <summary>
    /// Set false after a failed hint request and never reset here.
    /// </summary>
    private bool searchHintsEnabled = true;
  }
}
