/*
 * Summarizes one feed for the data usage page: its title, its episode entries and their combined
 * size.
 */
using System.Collections.Generic;
using System.Linq;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.ViewModels
{
  public class FeedDataUsageViewModel
  {
    public string Name { get; set; }
    public string DisplaySize { get; set; }
    public ICollection<EpisodeDataUsageViewModel> Episodes { get; set; }

    public FeedDataUsageViewModel(Feed feed, ICollection<EpisodeDataUsageViewModel> episodes)
    {
      Name = feed.Title;
      // Sums the episodes' byte sizes before formatting, so a feed with no downloaded episodes
      // shows "0.00 MB".
      DisplaySize = DataUsageViewModel.FormatSize(episodes.Sum(e => e.Size));
      Episodes = episodes;
    }
  }
}
