/*
 * Builds a per-feed list of downloaded episode sizes when the page is newly opened. LoadFeeds asks
 * the feed cache for every feed, resolves each episode's download path, and records the byte
 * length of each file that exists on the file system. FormatSize turns byte counts into megabyte
 * text, and the episode and feed data usage view models use it for their display sizes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Selrolia.WindowsPhone.Model;
using Selrolia.WindowsPhone.Extensions;

namespace Selrolia.WindowsPhone.ViewModels
{
  public class DataUsageViewModel : ViewModelBase
  {
    readonly IFeedCache feedCache;
    private readonly IFileSystem fileSystem;

    public DataUsageViewModel(IFeedCache feedCache, INavigationService navigationService, IFileSystem fileSystem) : base(navigationService)
    {
      this.feedCache = feedCache;
      this.fileSystem = fileSystem;
      Feeds = new ObservableCollection<FeedDataUsageViewModel>();
    }

    protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs args)
    {
      // Only a fresh navigation reloads; returning with Back keeps the list already built.
      if (args.NavigationMode == System.Windows.Navigation.NavigationMode.New)
      {
        LoadFeeds();
      }
    }

    /// <summary>
    /// Feeds is cleared first so a reload does not append duplicates; episodes with no downloaded
    /// file are left out rather than listed as zero.
    /// </summary>
    private async void LoadFeeds()
    {
      Feeds.Clear();
      foreach (var feed in await feedCache.GetFeeds())
      {
        var episodes = new List<EpisodeDataUsageViewModel>();
        foreach (var episode in feed.Episodes.SafeClone())
        {
          var episodePath = feedCache.GetEpisodeDownloadPath(episode);

          if (fileSystem.FileExists(episodePath))
          {
            using (var stream = fileSystem.OpenRead(episodePath))
            {
              double size = stream.Length;
              episodes.Add(new EpisodeDataUsageViewModel(episode.Title, size));
            }
          }
        }

        Feeds.Add(new FeedDataUsageViewModel(feed, episodes));
      }
    }

    public ObservableCollection<FeedDataUsageViewModel> Feeds { get; set; }

    private const int BytesInMegaByte = 1048576;

    /// <summary>
    /// Divides by 1048576 and keeps two decimals, e.g. 1572864 bytes gives "1.50 MB".
    /// </summary>
    public static string FormatSize(double size)
    {
      return string.Format("{0:F2} MB", size / BytesInMegaByte);
    }
  }
}
