/*
 * Keeps an isolated-storage cache of feeds, their downloaded episode files and resized album
 * images, and brings it in line with subscriptions. Feed records are read and written through the
 * repository, and `Synchronize` is the main path: load the feed, merge the server's episodes into
 * the cached copy, persist it, delete stray files, then post messages that cancel and enqueue
 * downloads. Two kinds of locking are shared across the class. `Feed.SyncRoot` is taken with
 * `Monitor` around every change to a feed's episode list, and the disposable from
 * `mutexAccess.Get()` is held around most file-system work. Cache folders and files are named from
 * the subscription Guid formatted "N" (32 hex digits, no hyphens), so every path builder and
 * cleanup scan must agree on that form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Selrolia.WindowsPhone.Diagnostics;
using Selrolia.WindowsPhone.Extensions;
using Selrolia.WindowsPhone.Messages;
using Selrolia.WindowsPhone.Persistance;

namespace Selrolia.WindowsPhone.Model
{
  /// <summary>
  /// All dependencies are injected and stored; no feed data lives in fields, so cached `Feed`
  /// objects are fetched from the repository on each call.
  /// </summary>
  public class FeedCache : IFeedCache
  {
    /// <summary>
    /// Relative isolated-storage folders. Feed records are listed as files under
    /// `FeedCacheBasePath`, and episode downloads live in one subfolder per subscription under
    /// `EpisodeCacheBasePath`. `AlbumCacheBasePath` is only scanned during image cleanup; image
    /// paths themselves come from each `AlbumImage`'s `BasePath`.
    /// </summary>
    private const string FeedCacheBasePath = @"cache\flat";
    private const string EpisodeCacheBasePath = @"shared\transfers";
    private const string AlbumCacheBasePath = @"shared\media";
    private const string AlbumImageExtension = ".jpg";
    private readonly Size FeedImageSize = new Size(358, 358);
    private ILog log;
    private IFileSystem fileSystem;
    private IImageService imageService;
    private IFeedLoader feedLoader;
    /// <summary>
    /// Every use wraps `Get()` in a `using`, so disposing the returned object releases the hold on
    /// the file system.
    /// </summary>
    private IMutexAccess mutexAccess;
    private IFeedCacheRepository feedCacheRepository;
    private IMessenger messenger;

    public FeedCache(IImageService imageService,
                     IFileSystem fileSystem,
                     IFeedLoader feedLoader,
                     IMutexAccess mutexAccess,
                     IFeedCacheRepository feedCacheRepository,
                     IMessenger messenger,
                     ILog log)
    {
      this.fileSystem = fileSystem;
      this.imageService = imageService;
      this.feedLoader = feedLoader;
      this.mutexAccess = mutexAccess;
      this.feedCacheRepository = feedCacheRepository;
      this.messenger = messenger;
      this.log = log;
    }

    /// <summary>
    /// Falls back to the bundled default art when the feed has no image URI. Otherwise it reads the
    /// cached file for the requested image variant, downloading and resizing it first if the URI
    /// still points off-device.
    /// </summary>
    public async Task<Stream> GetFeedImage(Feed feed, AlbumImage albumImage)
    {
      if (feed.ImageUri == null)
      {
        return Application.GetResourceStream(new Uri("Assets/DefaultAlbumArt.png", UriKind.Relative)).Stream;
      }

      // `CacheFeedImage` rewrites `ImageUri` to an isostore URI, so once the image is cached later
      // calls skip the download. Relative or isostore URIs go straight to the file read.
      if (feed.ImageUri.IsAbsoluteUri && feed.ImageUri.Scheme != "isostore")
      {        
        await CacheFeedImage(feed, feed.ImageUri);
      }

      return this.fileSystem.OpenRead(GetCachedFeedImagePath(feed, albumImage));
    }

    /// <summary>
    /// Ids come from the feed record file names, and the feeds are removed one at a time; each
    /// `Remove` finishes before the next starts.
    /// </summary>
    public async Task DeleteAllData()
    {
      foreach (var id in await this.GetFeedIds())
      {
        await this.Remove(id);
      }
    }

    private void DeleteCache(Feed feed)
    {
      using (mutexAccess.Get())
      {
        fileSystem.DeleteDirectoryRecursive(this.GetFeedEpisodeCachePath(feed));
      }
    }

    public async Task Synchronize(Subscription subscription, SynchronizeOptions options)
    {
      this.log.Write("Start sync for " + subscription.Source);

      // Only newest-first subscriptions cap how many episodes the loader is asked for; any other
      // ordering passes 0.
      var maxEpisodeCount = subscription.NewestFirst ? subscription.SynchronizedEpisodeCount : 0;
      var cachedFeed = await this.GetFeedDetails(subscription.Guid);

      var cachedFeedExists = cachedFeed != null;
      var forceFetch = (options & SynchronizeOptions.IgnoreCache) == SynchronizeOptions.IgnoreCache;
          
      // A cached feed whose `CacheExpires` is still in the future is left alone unless the caller
      // sets `IgnoreCache`.
      if (cachedFeedExists && !forceFetch && DateTimeOffset.Now < cachedFeed.CacheExpires)
      {
        this.log.Write("Skipping sync as feed cache time has not elapsed");
        return;
      }

      var isNewFeed = cachedFeed == null;

      if (isNewFeed)
      {
        cachedFeed = new Feed(subscription.Source);
        cachedFeed.SubscriptionId = subscription.Guid;
      }

      // Clearing the stored validators means the loader receives no `LastModified` or `ETag` from
      // the previous fetch to compare against.
      if (forceFetch)
      {
        cachedFeed.LastModified = DateTimeOffset.MinValue;
        cachedFeed.ETag = null;
      }

      // The credential goes onto the feed for the load and is copied back to the subscription
      // afterwards, so any change the loader makes to it reaches the subscription.
      cachedFeed.Credential = subscription.Credential;

      var serverFeed = await this.feedLoader.LoadFeed(cachedFeed, maxEpisodeCount);

      // The loader signals an unchanged feed by returning the very instance it was given; this is
      // a reference test, not `Equals`.
      if (object.ReferenceEquals(serverFeed, cachedFeed))
      {
        this.log.Write("Skipping sync as feed is unchanged");
        return;
      }

      subscription.Credential = cachedFeed.Credential;

      this.UpdateSubscriptionDetails(subscription, serverFeed);
      // `UpdateFeedDetails` does not copy `ImageUri`; the cached feed's image URIs are set only by
      // `CacheFeedImage` below.
      this.UpdateFeedDetails(cachedFeed, serverFeed);

      if ((options & SynchronizeOptions.AlbumArt) != 0)
      {
        using (this.mutexAccess.Get())
        {
          await this.CacheFeedImage(cachedFeed, serverFeed.ImageUri);
        }
      }

      using (this.mutexAccess.Get())
      {
        // The per-subscription episode folder must exist before any download is enqueued at the
        // end of this method.
        await this.fileSystem.CreateDirectory(this.GetFeedEpisodeCachePath(cachedFeed));
      }

      bool lockAcquired = false;
      List<Episode> synchronizedEpisodes;
      List<Episode> outOfRangeEpisodes;
      List<Episode> episodesToDownload;

      try
      {
        // The cached feed's episode list is read and changed only while `SyncRoot` is held; the
        // lock is released in `finally` so an exception cannot leave it taken.
        Monitor.Enter(cachedFeed.SyncRoot, ref lockAcquired);

        // Server episodes are put in the subscription's order and cut to
        // `SynchronizedEpisodeCount`. For example, a count of 3 over 10 server episodes keeps the
        // first 3 in that order.
        synchronizedEpisodes = subscription.OrderEpisodes(serverFeed.Episodes).Take(subscription.SynchronizedEpisodeCount).ToList();
        // Cached episodes outside the kept set are dropped only if the subscription caused their
        // download. Episodes cached for any other reason, such as streaming with
        // `DownloadReason.None`, stay.
        outOfRangeEpisodes = cachedFeed.Episodes.Except(synchronizedEpisodes).Where(e => e.DownloadReason == DownloadReason.Subscription).ToList();
        episodesToDownload = new List<Episode>();

        foreach (var episode in outOfRangeEpisodes)
        {
          cachedFeed.Episodes.Remove(episode);
        }

        foreach (var episodeToAdd in synchronizedEpisodes)
        {
          // `CloneEpisodeForSynchronization` changes the server episode in place (feed, Pending,
          // Subscription) before the match check, so a newly added episode already carries those
          // values.
          this.CloneEpisodeForSynchronization(episodeToAdd, cachedFeed);
          var existingEpisode = cachedFeed.Episodes.FirstOrDefault(e => e.Equals(episodeToAdd));

          if (existingEpisode != null)
          {
            // An episode that is already cached is requeued only if its status is `Deleted` or
            // `None`. Otherwise the cached copy and its status are kept, and the server copy is
            // not added.
            if (this.CanBeReplacedForSync(existingEpisode))
            {
              // This episode needs to have feed and status updated with a clone that allows the download to be restarted.
              this.CloneEpisodeForSynchronization(existingEpisode, cachedFeed);
              episodesToDownload.Add(existingEpisode);
            }
          }
          else
          {
            // This episode needs to be added and flagged for downloading.
            episodesToDownload.Add(episodeToAdd);
            cachedFeed.Episodes.Add(episodeToAdd);
          }
        }

        // The subscription is passed to `Sort` as the comparer, keeping the stored list in the
        // subscription's episode order.
        cachedFeed.Episodes.Sort(subscription);
      }
      finally
      {
        if (lockAcquired)
        {
          Monitor.Exit(cachedFeed.SyncRoot);
        }
      }

      // Cancellations for dropped episodes are posted once the feed lock has been released.
      this.messenger.Post(new CancelDownloads(outOfRangeEpisodes));

      // This needs to be done outside the lock to prevent a deadlock when the file needs to be saved.
      if (isNewFeed)
      {
        // `Create` returns the feed instance to use from here on, which is why `cachedFeed` is
        // reassigned.
        cachedFeed = await this.feedCacheRepository.Create(cachedFeed);
      }
      else
      {
        await this.feedCacheRepository.Update(cachedFeed);
      }
      
      // Runs after the save so that the file comparison uses the final episode list.
      await this.CleanUpEpisodeCache(cachedFeed);
      
      this.messenger.Post(new CancelDownloads(outOfRangeEpisodes));
      // `episodesToDownload` follows the subscription order, and the reversed copy enqueues it
      // back to front. For example, order A, B, C is enqueued as C, B, A.
      this.messenger.Post(new EnqueDownloads(episodesToDownload.AsEnumerable().Reverse().ToList()));
      this.messenger.Post(new FeedSynchronized(subscription, cachedFeed, serverFeed, episodesToDownload, episodesToDownload));
    }

    /// <summary>
    /// Takes a `SafeClone` copy of the episode list so that the background comparison does not
    /// enumerate the live list.
    /// </summary>
    private async Task CleanUpEpisodeCache(Feed feed)
    {
      var feedEpisodeCachePath = GetFeedEpisodeCachePath(feed);
      await this.CleanUpEpisodeCache(feedEpisodeCachePath, feed.Episodes.SafeClone(), false);
    }

    /// <summary>
    /// Deletes every file in the folder that does not match the download path of a non-Deleted
    /// episode in `existingEpisodes`. For example, with files a and b and one live episode mapping
    /// to a, b is deleted. With `deleteFeed` set, the folder itself is removed once no episodes are
    /// expected and no files remain.
    /// </summary>
    private Task CleanUpEpisodeCache(string feedEpisodeCachePath, IEnumerable<Episode> existingEpisodes, bool deleteFeed)
    {
      // The list is built on the calling thread before the work moves to a background task.
      var episodesWithFiles = existingEpisodes.Where(e => e.DownloadStatus != DownloadStatus.Deleted).ToList();
      return TaskEx.Run(() =>
      {
        using (this.mutexAccess.Get())
        {
          if (!this.fileSystem.DirectoryExists(feedEpisodeCachePath))
          {
            return;
          }

          var feedEpisodeCachePathWithWildcard = Path.Combine(feedEpisodeCachePath, "*");

          // `GetFiles` yields bare names. Combining them with the folder gives the same form that
          // `GetEpisodeDownloadPath` builds, so the default ordinal, case-sensitive `Except` can
          // match them.
          var downloadedEpisodes = this.fileSystem
                                       .GetFiles(feedEpisodeCachePathWithWildcard)
                                       .Select(episode => Path.Combine(feedEpisodeCachePath, episode));
          var allCachedEpisodes = episodesWithFiles.Select(this.GetEpisodeDownloadPath);
          var episodesToRemove = downloadedEpisodes.Except(allCachedEpisodes);

          foreach (var episode in episodesToRemove)
          {
            fileSystem.TryDeleteFile(episode);
          }

          if (deleteFeed && episodesWithFiles.Count == 0 && fileSystem.GetFiles(feedEpisodeCachePathWithWildcard).Count() == 0)
          {
            fileSystem.TryDeleteDirectory(feedEpisodeCachePath);
          }
        }
      });
    }

    /// <summary>
    /// The order matters: removing unsubscribed feeds first produces the list of feed ids still
    /// cached, and the episode and image cleanups keep only folders for those ids. Any I/O or
    /// isolated-storage exception ends the whole cleanup quietly.
    /// </summary>
    public async Task CleanupCache(IEnumerable<Subscription> subscriptions)
    {
      var subscriptionList = subscriptions.ToList();

      try
      {
        var cachedFeedIds = await CleanupUnsubscribedFeeds(subscriptionList);
        await CleanupEpisodeCache(cachedFeedIds);
        await CleanupImageCache(cachedFeedIds);
      }
      catch(IOException)
      {
      }
      catch (IsolatedStorageException)
      {
      }
    }

    /// <summary>
    /// Each folder under the tile and album image roots is named by a subscription Guid. Folders
    /// whose Guid is not in `cachedFeedIds` are deleted recursively, with the path rebuilt through
    /// `GetFeedAlbumCachePath` for the matching image kind.
    /// </summary>
    private async Task CleanupImageCache(ICollection<Guid> cachedFeedIds)
    {
      var tileWildcard = @"shared\ShellContent\*";
      var imageWildcard = AlbumCacheBasePath + @"\*";

      await TaskEx.Run(() =>
      {
        var paths = new List<string>();

        if (fileSystem.DirectoryExists(@"shared\ShellContent"))
        {
          paths.AddRange(fileSystem.GetDirectories(tileWildcard).Select(name => new Guid(name))
                                    .Except(cachedFeedIds)
                                    .Select(id => GetFeedAlbumCachePath(MediaHistoryInfo.TileImage, id)));
        }

        if (fileSystem.DirectoryExists(AlbumCacheBasePath))
        {
          paths.AddRange(fileSystem.GetDirectories(imageWildcard).Select(name => new Guid(name))
                                    .Except(cachedFeedIds)
                                    .Select(id => GetFeedAlbumCachePath(MediaHistoryInfo.NowPlayingImage, id)));
        }

        foreach (var path in paths)
        {
          fileSystem.TryDeleteDirectoryRecursive(path);
        }
      });
    }

    /// <summary>
    /// Folders under the episode root that match no cached feed's expected path are emptied and
    /// removed. Passing no episodes with `deleteFeed` true makes `CleanUpEpisodeCache` treat every
    /// file as stray and then delete the empty folder.
    /// </summary>
    private async Task CleanupEpisodeCache(ICollection<Guid> cachedFeedIds)
    {
      IList<string> paths = null;
      var episodeCachePattern = Path.Combine(EpisodeCacheBasePath, "*");

      try
      {
        paths = await TaskEx.Run(() =>
        {
          var expectedPaths = cachedFeedIds.Select(id => GetFeedEpisodeCachePath(id)).ToList();
          // The expected paths use the "N" Guid form, so any folder whose name differs from that
          // form, such as a hyphenated Guid, counts as stray.
          var allFolders = fileSystem.GetDirectories(episodeCachePattern).Select(name => Path.Combine(EpisodeCacheBasePath, name)).ToList();
          return allFolders.Except(expectedPaths).ToList();
        });
      }
      catch (IOException)
      {
        return;
      }
      catch (IsolatedStorageException)
      {
        return;
      }

      foreach (var path in paths)
      {
        await this.CleanUpEpisodeCache(path, new Episode[0], true);
      }
    }

    /// <summary>
    /// Returns the ids of feeds that remain cached: every subscribed feed, plus unsubscribed feeds
    /// still holding episodes that `CanBeRemovedFromCache` keeps. An unsubscribed feed left with no
    /// episodes is removed completely.
    /// </summary>
    private async Task<ICollection<Guid>> CleanupUnsubscribedFeeds(ICollection<Subscription> subscriptionList)
    {
      var feedCachePattern = Path.Combine(FeedCacheBasePath, "*");

      return await TaskEx.Run(async () =>
      {
        if (!fileSystem.DirectoryExists(FeedCacheBasePath))
        {
          return new List<Guid>();
        }

        var feedIds = fileSystem.GetFiles(feedCachePattern).Select(name => new Guid(name)).ToList();
        var unsubscribedFeedIds = feedIds.Except(subscriptionList.Select(s => s.Guid)).ToList();

        foreach (var id in unsubscribedFeedIds)
        {
          var feed = await this.GetFeedDetails(id);

          bool lockAcquired = false;

          try
          {
            Monitor.Enter(feed.SyncRoot, ref lockAcquired);

            var invalidEpisodes = feed.Episodes.Where(this.CanBeRemovedFromCache).ToList();

            foreach (var episode in invalidEpisodes)
            {
              feed.Episodes.Remove(episode);
            }
          }
          finally
          {
            if (lockAcquired)
            {
              Monitor.Exit(feed.SyncRoot);
            }
          }

          if (feed.Episodes.Count == 0)
          {
            await this.Remove(feed.SubscriptionId);
            feedIds.Remove(feed.SubscriptionId);
          }
        }

        return feedIds;
      });
    }

    /// <summary>
    /// Any episode cached for a reason other than `None` is removable. An episode with reason
    /// `None` is removable only once it was last played more than 7 days ago; for example, 8 days
    /// ago is removable and 3 days ago is kept.
    /// </summary>
    private bool CanBeRemovedFromCache(Episode episode)
    {
      if (episode.DownloadReason != DownloadReason.None)
      {
        return true;
      }

      if (DateTimeOffset.Now - episode.LastPlayed > TimeSpan.FromDays(7))
      {
        return true;
      }

      return false;
    }

    private bool CanBeReplacedForSync(Episode episode)
    {
      return episode.DownloadStatus == DownloadStatus.Deleted || episode.DownloadStatus == DownloadStatus.None;
    }

    /// <summary>
    /// Modifies and returns the same episode object; no copy is made.
    /// </summary>
    private Episode CloneEpisodeForSynchronization(Episode input, Feed newFeed)
    {
      input.Feed = newFeed;
      input.DownloadStatus = DownloadStatus.Pending;
      input.DownloadReason = DownloadReason.Subscription;
      return input;
    }

    /// <summary>
    /// Copies metadata and the cache validators (`LastModified`, `ETag`, `CacheExpires`). Image
    /// URIs are left untouched.
    /// </summary>
    private void UpdateFeedDetails(Feed cachedFeed, Feed serverFeed)
    {
      cachedFeed.Title = serverFeed.Title;
      cachedFeed.Author = serverFeed.Author;
      cachedFeed.Description = serverFeed.Description;
      cachedFeed.Source = serverFeed.Source;
      cachedFeed.LastModified = serverFeed.LastModified;
      cachedFeed.ETag = serverFeed.ETag;
      cachedFeed.CacheExpires = serverFeed.CacheExpires;
      cachedFeed.MediaType = serverFeed.MediaType;
    }

    private void UpdateSubscriptionDetails(Subscription subscription, Feed serverFeed)
    {      
      subscription.Title = serverFeed.Title;
      subscription.Author = serverFeed.Author;
      subscription.Source = serverFeed.Source;
      subscription.ImageUri = serverFeed.ImageUri;
      subscription.MediaType = serverFeed.MediaType;
    }

    private string GetFeedAlbumCachePath(AlbumImage albumImage, Feed feed)
    {
      return GetFeedAlbumCachePath(albumImage, feed.SubscriptionId);
    }

    /// <summary>
    /// Produces the image kind's `BasePath` joined with the Guid in "N" form.
    /// </summary>
    private string GetFeedAlbumCachePath(AlbumImage albumImage, Guid subscriptionId)
    {
      var guid = subscriptionId.ToString("N");
      return Path.Combine(albumImage.BasePath, guid);
    }

    private string GetFeedEpisodeCachePath(Feed feed)
    {
      return GetFeedEpisodeCachePath(feed.SubscriptionId);
    }

    private string GetFeedEpisodeCachePath(Guid subscriptionId)
    {
      var guid = subscriptionId.ToString("N");
      return Path.Combine(EpisodeCacheBasePath, guid);
    }

    private string GetCachedFeedImagePath(Feed feed, AlbumImage albumImage)
    {
      return GetCachedFeedImagePath(feed.SubscriptionId, albumImage);
    }

    /// <summary>
    /// Gives a path of the form `BasePath\{guid N}\album-{Name}.jpg` for each image variant.
    /// </summary>
    private string GetCachedFeedImagePath(Guid subscriptionId, AlbumImage albumImage)
    {
      var basePath = GetFeedAlbumCachePath(albumImage, subscriptionId);
      return Path.Combine(basePath, "album-" + albumImage.Name + AlbumImageExtension);
    }

    /// <summary>
    /// The file name is the episode Id in "N" form followed by `FileExtension`. A null extension
    /// concatenates as empty, so the name is just the Guid. The folder comes from the episode's own
    /// `Feed`.
    /// </summary>
    public string GetEpisodeDownloadPath(Episode episode)
    {
      var fileName = episode.Id.ToString("N") + episode.FileExtension;
      return Path.Combine(GetFeedEpisodeCachePath(episode.Feed), fileName);
    }

    /// <summary>
    /// Fills in a null `FileExtension` from the extension of the episode URI's path; for example, a
    /// path ending in ".mp3" gives ".mp3". Audio episodes also have their existing file renamed and
    /// are saved only when an extension was found. Other media types are saved without touching
    /// files.
    /// </summary>
    public async Task MigrateExtensionlessEpisode(Episode episode)
    {
      if (episode.FileExtension == null)
      {
        if (episode.MediaType == MediaType.Audio)
        {
          // The old path is computed while `FileExtension` is still null, so it names the
          // extensionless file that gets moved.
          var downloadPath = GetEpisodeDownloadPath(episode);
          episode.FileExtension = Path.GetExtension(episode.Uri.AbsolutePath);
          if (!string.IsNullOrEmpty(episode.FileExtension))
          {
            if (episode.MediaType == MediaType.Audio)
            {
              fileSystem.TryMoveFile(downloadPath, downloadPath + episode.FileExtension);
            }

            await this.feedCacheRepository.Update(episode.Feed);
          }
        }
        else
        {
          episode.FileExtension = Path.GetExtension(episode.Uri.AbsolutePath);
          await this.feedCacheRepository.Update(episode.Feed);
        }
      }
    }

    /// <summary>
    /// Finds or creates a cached record for a streamed episode, matching by URI. A new copy is
    /// marked `DownloadReason.None`, and every other `None` episode in the feed is removed, so this
    /// path leaves at most one such episode per feed. The feed is saved only when something
    /// changed, after the lock is released.
    /// </summary>
    public async Task<Episode> CacheStreamingEpisode(Episode episode)
    {
      var feed = await this.GetFeedDetails(episode.Feed.SubscriptionId);

      // If there is no cached record, a new feed is built from the episode's feed, reusing the
      // same subscription id.
      if (feed == null)
      {
        feed = new Feed(episode.Feed.Source);
        feed.SubscriptionId = episode.Feed.SubscriptionId;
        feed.ImageUri = episode.Feed.ImageUri;
        feed.ThumbnailImageUri = episode.Feed.ThumbnailImageUri;
        this.UpdateFeedDetails(feed, episode.Feed);
      }

      bool lockAcquired = false;
      Episode cachedEpisode = null;
      bool feedChanged = false;

      try
      {
        Monitor.Enter(feed.SyncRoot, ref lockAcquired);
        cachedEpisode = feed.Episodes.FirstOrDefault(x => x.Uri == episode.Uri);

        if (cachedEpisode == null)
        {
          cachedEpisode = episode.Clone();
          cachedEpisode.Feed = feed;
          cachedEpisode.DownloadReason = DownloadReason.None;
          feed.Episodes.Add(cachedEpisode);
          var episodesToRemove = feed.Episodes.Where(x => x.DownloadReason == DownloadReason.None && x != cachedEpisode).ToList();

          foreach (var episodeToRemove in episodesToRemove)
          {
            feed.Episodes.Remove(episodeToRemove);
          }

          feedChanged = true;
        }
      }
      finally
      {
        if (lockAcquired)
        {
          Monitor.Exit(feed.SyncRoot);
        }
      }

      if (feedChanged)
      {
        await this.feedCacheRepository.Update(feed);
      }

      return cachedEpisode;
    }

    /// <summary>
    /// Matches an existing feed by `Source.AbsoluteUri`, ignoring case; a null source never
    /// matches. A new feed gets a fresh random Guid and is saved with `Update`. The credential is
    /// set on the returned object on every call but is not saved here.
    /// </summary>
    public async Task<Feed> CacheStreamingFeed(Feed streamingFeed)
    {
      var feeds = await this.GetFeeds();

      var cachedFeed = streamingFeed.Source == null ? null : feeds.FirstOrDefault(f =>
                                                                                   f.Source != null &&
                                                                                   streamingFeed.Source != null &&
                                                                                   string.Equals(f.Source.AbsoluteUri, streamingFeed.Source.AbsoluteUri, StringComparison.InvariantCultureIgnoreCase));

      if (cachedFeed == null)
      {
        cachedFeed = new Feed(streamingFeed.Source);
        cachedFeed.SubscriptionId = Guid.NewGuid();
        cachedFeed.ImageUri = streamingFeed.ImageUri;
        cachedFeed.ThumbnailImageUri = streamingFeed.ThumbnailImageUri;
        this.UpdateFeedDetails(cachedFeed, streamingFeed);
        await this.feedCacheRepository.Update(cachedFeed);
      }

      cachedFeed.Credential = streamingFeed.Credential;
      return cachedFeed;
    }

    /// <summary>
    /// Downloads the feed image and writes now-playing, thumbnail and tile variants, each resized
    /// for its kind, then points the feed's URIs at the isostore copies. The in-memory feed is
    /// changed, but saving it is left to the caller.
    /// </summary>
    private async Task CacheFeedImage(Feed feed, Uri imageUri)
    {
      var path = this.GetCachedFeedImagePath(feed, MediaHistoryInfo.NowPlayingImage);
      var thumbPath = this.GetCachedFeedImagePath(feed, MediaHistoryInfo.ThumbnailImage);
      var tilePath = this.GetCachedFeedImagePath(feed, MediaHistoryInfo.TileImage);

      using (this.mutexAccess.Get())
      {
        await this.fileSystem.CreateDirectory(Path.GetDirectoryName(path));
        await this.fileSystem.CreateDirectory(Path.GetDirectoryName(tilePath));
      }

      // Images count as cached only if both the now-playing and thumbnail files exist and are
      // non-empty. Only then is `ImageLastModified` passed for a conditional download; otherwise
      // `MinValue` is passed.
      var imagesCached = IsFeedImageCached(path) && IsFeedImageCached(thumbPath);
      var lastModified = imagesCached ? feed.ImageLastModified : DateTimeOffset.MinValue;

      BitmapImage image = null;

      if (imageUri != null)
      {
        try
        {
          var remoteImage = await imageService.DownloadImage(imageUri, lastModified);

          if (remoteImage.IsUnmodified)
          {
            this.log.Write("Feed image is unmodified from cache");
            return;
          }

          image = remoteImage.Image;
          feed.ImageLastModified = remoteImage.LastModified;
        }
        catch (Exception)
        {
          if (imagesCached)
          {
            // Keep the images cached before rather than put the default image in their place.
            return;
          }
        }
      }

      if (image == null)
      {
        image = imageService.LoadDefaultImage();
      }

      using (this.mutexAccess.Get())
      {
        using (var stream = this.fileSystem.OpenWrite(path))
        {
          await imageService.Resize(image, MediaHistoryInfo.NowPlayingImage, stream);
        }

        using (var stream = this.fileSystem.OpenWrite(thumbPath))
        {
          await imageService.Resize(image, MediaHistoryInfo.ThumbnailImage, stream);
        }

        using (var stream = this.fileSystem.OpenWrite(tilePath))
        {
          await imageService.Resize(image, MediaHistoryInfo.TileImage, stream);
        }
      }

      this.log.Write("Downloaded feed image");

      feed.ImageUri = GetIsolatedStorageUri(path);
      feed.ThumbnailImageUri = GetIsolatedStorageUri(thumbPath);
      feed.TileImageUri = GetIsolatedStorageUri(tilePath);
    }

    /// <summary>
    /// Builds a missing or empty tile image from an existing now-playing image. If there is no
    /// now-playing image or the tile is already present, it returns without writing anything.
    /// </summary>
    public async Task MigrateTileImage(Guid subscriptionId)
    {
      var cachedFeed = await this.GetFeedDetails(subscriptionId);
      if (cachedFeed == null)
      {
        return;
      }

      var nowPlayingImagePath = GetCachedFeedImagePath(cachedFeed, MediaHistoryInfo.NowPlayingImage);
      var tileImagePath = GetCachedFeedImagePath(cachedFeed, MediaHistoryInfo.TileImage);

      if (!IsFeedImageCached(nowPlayingImagePath) || IsFeedImageCached(tileImagePath))
      {
        return;
      }

      await this.fileSystem.CreateDirectory(Path.GetDirectoryName(tileImagePath));

      using (this.mutexAccess.Get())
      {
        // `BitmapCreateOptions.None` decodes immediately in `SetSource` rather than deferring, so
        // the image is usable after the stream is disposed.
        var nowPlayingImage = new BitmapImage { CreateOptions = BitmapCreateOptions.None };

        using (var stream = this.fileSystem.OpenRead(nowPlayingImagePath))
        {
          nowPlayingImage.SetSource(stream);
        }

        using (var tileStream = this.fileSystem.OpenWrite(tileImagePath))
        {
          await imageService.Resize(nowPlayingImage, MediaHistoryInfo.TileImage, tileStream);
        }

        cachedFeed.TileImageUri = GetIsolatedStorageUri(tileImagePath);
      }
    }

    /// <summary>
    /// Turns backslashes into forward slashes behind an `isostore:/` prefix; for example,
    /// `a\b\c.jpg` becomes `isostore:/a/b/c.jpg`.
    /// </summary>
    public static Uri GetIsolatedStorageUri(string path)
    {
      return new Uri("isostore:/" + path.Replace('\\', '/'), UriKind.RelativeOrAbsolute);
    }

    /// <summary>
    /// A zero-length file counts as not cached, so an empty write leads to a fresh download next
    /// time.
    /// </summary>
    private bool IsFeedImageCached(string cachedFeedImagePath)
    {
      using (this.mutexAccess.Get())
      {
        if (!fileSystem.FileExists(cachedFeedImagePath))
        {
          return false;
        }

        using (var stream = this.fileSystem.OpenRead(cachedFeedImagePath))
        {
          return stream.Length > 0;
        }
      }
    }

    public async Task<Feed> GetFeedDetails(Guid subscriptionId)
    {
      return await feedCacheRepository.Get(subscriptionId);
    }

    /// <summary>
    /// Each file name in the feed cache folder is parsed as a Guid; the result is an empty list if
    /// the folder does not exist.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetFeedIds()
    {
      var feedCachePattern = Path.Combine(FeedCacheBasePath, "*");

      return await TaskEx.Run(() =>
      {
        if (!fileSystem.DirectoryExists(FeedCacheBasePath))
        {
          return new List<Guid>();
        }

        return fileSystem.GetFiles(feedCachePattern).Select(name => new Guid(name)).ToList();
      });
    }

    public async Task<IEnumerable<Feed>> GetFeeds()
    {
      return await feedCacheRepository.GetAll();
    }

    public async Task ReloadFeeds()
    {
      await this.feedCacheRepository.RefreshFeedState();
    }

    public async Task ReloadFeeds(params Guid[] subscriptionIds)
    {
      await this.feedCacheRepository.RefreshFeedState(subscriptionIds);
    }

    /// <summary>
    /// `IsDeleted` is set before the repository delete, so a later `UpdateFeedStatus` on the same
    /// object will not save it again. The three image variants and each episode's file are then
    /// deleted while both the file mutex and the feed lock are held.
    /// </summary>
    public async Task Remove(Guid subscriptionId)
    {
      var feed = await GetFeedDetails(subscriptionId);

      if (feed != null)
      {
        feed.IsDeleted = true;
        await feedCacheRepository.Delete(feed);

        using (mutexAccess.Get())
        {
          DeleteFeedImage(feed, MediaHistoryInfo.NowPlayingImage);
          DeleteFeedImage(feed, MediaHistoryInfo.ThumbnailImage);
          DeleteFeedImage(feed, MediaHistoryInfo.TileImage);

          bool lockAcquired = false;
          
          try
          {
            Monitor.Enter(feed.SyncRoot, ref lockAcquired);

            foreach (var episode in feed.Episodes)
            {
              var path = GetEpisodeDownloadPath(episode);
              this.fileSystem.TryDeleteFile(path);
            }
          }
          finally
          {
            if (lockAcquired)
            {
              Monitor.Exit(feed.SyncRoot);
            }
          }
        }
      }
    }

    private void DeleteFeedImage(Feed cachedFeed, AlbumImage albumImage)
    {
      var path = this.GetCachedFeedImagePath(cachedFeed, albumImage);
      this.fileSystem.TryDeleteFile(path);
    }

    /// <summary>
    /// Loads all subscribed feeds concurrently and skips ids with no cached record. It collects
    /// episodes that are valid for download or whose last download failed.
    /// </summary>
    public async Task<ICollection<Episode>> GetPendingDownloads(IEnumerable<Subscription> subscriptions)
    {
      var feedTasks = subscriptions.Select(s => s.Guid).Select(this.GetFeedDetails);
      var feeds = await TaskEx.WhenAll(feedTasks);

      var missingEpisodedownloads = feeds.Where(feed => feed != null).SelectMany(feed => feed.Episodes.LinqLock()).Where(episode => episode.IsValidForDownload || episode.DownloadStatus == DownloadStatus.Failed);
      
      return missingEpisodedownloads.ToList();
    }

    /// <summary>
    /// With a feed id, only that feed is searched; otherwise every cached feed is. The first
    /// episode with a matching Id wins.
    /// </summary>
    public async Task<Episode> GetEpisode(Guid? feedId, Guid episodeId)
    {
      var feeds = feedId.HasValue ?
        new[] { await this.GetFeedDetails(feedId.Value) } :
        await this.GetFeeds();
      return feeds.Where(f => f != null).SelectMany(f => f.Episodes.LinqLock()).FirstOrDefault(e => e.Id == episodeId);
    }

    public async Task UpdateFeedStatus(Feed feed)
    {
      if (!feed.IsDeleted)
      {
        await this.feedCacheRepository.Update(feed);
        this.messenger.Post(new FeedStateChanged(feed));
      }
    }

    /// <summary>
    /// The stored position is the episode's duration if it was already played, otherwise the given
    /// position, otherwise an estimate. If no estimate is possible, nothing is saved.
    /// </summary>
    public async Task UpdateEpisodePosition(Guid? feedId, Guid episodeId, TimeSpan duration, TimeSpan? position)
    {
      var episode = await GetEpisode(feedId, episodeId);

      if (episode == null) 
      {
        return;
      }

      TimeSpan playbackPosition;

      if (episode.Played)
      {
        // This reads the `Duration` stored before this call; the new `duration` is assigned
        // further down.
        playbackPosition = episode.Duration;
      }
      else if (position.HasValue)
      {
        playbackPosition = position.Value;
      }
      else if (!episode.TryEstimatePlaybackPosition(DateTimeOffset.Now, out playbackPosition))
      {
        return;
      }

      episode.LastPlayed = DateTimeOffset.Now;
      episode.Duration = duration;
      episode.PlaybackPosition = playbackPosition;
      await UpdateFeedStatus(episode.Feed);
    }

    /// <summary>
    /// Deletes only the downloaded file; the episode record and its status are left unchanged.
    /// </summary>
    public void DeleteEpisode(Episode episode)
    {
      var path = GetEpisodeDownloadPath(episode);
      using (this.mutexAccess.Get())
      {
        this.fileSystem.TryDeleteFile(path);
      }
    }

    /// <summary>
    /// Builds the URI from the naming rule alone, without checking that the file exists.
    /// </summary>
    public Uri GetFeedImageUri(Guid subscriptionId, AlbumImage albumImage)
    {
      return GetIsolatedStorageUri(GetCachedFeedImagePath(subscriptionId, albumImage));
    }
  }
}
