/*
 * Stores each cached feed as its own protobuf file in a cache folder, named by the subscription
 * Guid. Public operations run on a pool thread through DataTask, which holds the cross-process
 * mutex and creates the folder first, so work sharing that mutex does not overlap. One
 * RuntimeTypeModel, configured in the constructor, does all reading and writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf.Meta;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Persistance
{
    public class ProtoBufFeedCacheRepository : IFeedCacheRepository
    {
        private const string RelativePath = @"cache\flat";
        private readonly IMutexAccess _mutexAccess;
        private readonly IFileSystem _fileSystem;
        private readonly RuntimeTypeModel _typeModel;
        
        public ProtoBufFeedCacheRepository(IMutexAccess mutexAccess, IFileSystem fileSystem)
        {
            _mutexAccess = mutexAccess;
            _fileSystem = fileSystem;
            _typeModel = TypeModel.Create();
            RegisterSerializers(_typeModel);
        }

        /// <summary>
        /// DateTimeOffset goes through a surrogate type. Feed runs its AfterDeserialize method
        /// after each read. The listed enums are written as their raw numeric values.
        /// </summary>
        private static void RegisterSerializers(RuntimeTypeModel model)
        {
            model.Add(typeof(DateTimeOffset), false)
                .SetSurrogate(typeof(DateTimeOffsetSurrogate));

            var feedModel = model[typeof(Feed)];
            feedModel.SetCallbacks(null, null, null, "AfterDeserialize");
            feedModel.EnumPassthru = true;

            model.Add(typeof(DownloadStatus), false).EnumPassthru = true;
            model.Add(typeof(DownloadReason), false).EnumPassthru = true;
            model.Add(typeof(MediaType), false).EnumPassthru = true;

            model.Add(typeof(Episode), true);
        }

        public Task<ICollection<Feed>> GetAll()
        {
            return DataTask<ICollection<Feed>>(() =>
            {
                var pattern = Path.Combine(RelativePath, "*");
                // GetSynchronous takes no mutex itself; here it runs under the one DataTask holds.
                // Missing, empty or unreadable files come back null and are dropped, so a bad file
                // shortens the list instead of failing it.
                var feeds = _fileSystem.GetFiles(pattern)
                                       .Select(filename => new Guid(filename))
                                       .Select(GetSynchronous)
                                       .Where(feed => feed != null);

                return feeds.ToList();
            });
        }

        public Task<Feed> Get(Guid subscriptionGuid)
        {
            return DataTask(() => GetSynchronous(subscriptionGuid));
        }

        /// <summary>
        /// Called directly, this reads without the mutex or a pool thread.
        /// </summary>
        public Feed GetSynchronous(Guid subscriptionGuid)
        {
            return Get(GetItemPath(subscriptionGuid));
        }

        private Feed Get(string path)
        {
            if (!_fileSystem.FileExists(path))
                return null;

            using (var stream = _fileSystem.OpenRead(path))
            {
                // Empty and undeserializable files both read as a missing feed rather than
                // raising.
                if (stream.Length == 0)
                    return null;

                try
                {
                    // Reads into a freshly constructed Feed, so members absent from the file keep
                    // a new Feed's values.
                    return ((Feed)_typeModel.Deserialize(stream,  new Feed(), typeof(Feed)));
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private static string GetItemPath(Guid guid)
        {
            // Format "N" gives 32 hex digits without hyphens, which new Guid parses back when the
            // folder is listed.
            return Path.Combine(RelativePath, guid.ToString("N"));
        }
        
        public async Task<Feed> Create(Feed feed)
        {
            await Update(feed);
            return feed;
        }

        public Task Update(Feed feed)
        {
            return DataTask(() =>
            {
                var path = GetItemPath(feed.SubscriptionId);
                // The write holds the feed's SyncRoot, so code locking the same object cannot
                // change it mid-write.
                lock(feed.SyncRoot)
                using (var stream = _fileSystem.OpenWrite(path))
                {
                    _typeModel.Serialize(stream, feed);
                }
            });
        }

        public Task Delete(Feed feed)
        {
            return DataTask(() =>
            {
                var path = GetItemPath(feed.SubscriptionId);
                if (_fileSystem.FileExists(path))
                    _fileSystem.DeleteFile(path);
            });
        }

        protected Task DataTask(Action func)
        {
            return TaskEx.Run(() =>
                                {
                                    // The mutex is taken and released within one synchronous
                                    // delegate, because a Mutex must be released by the thread
                                    // that owns it. The folder is created and waited on before
                                    // func, so func can assume it exists.
                                    using (_mutexAccess.Get())
                                    {
                                        _fileSystem.CreateDirectory(RelativePath).Wait();
                                        func();
                                    }
                                });
        }

        protected Task<T> DataTask<T>(Func<T> func)
        {
            return TaskEx.Run(() =>
                                   {
                                       using (_mutexAccess.Get())
                                       {
                                           _fileSystem.CreateDirectory(RelativePath).Wait();
                                           return func();
                                       }
                                   });
        }

        public Task RefreshFeedState(params Guid[] subscriptionIds)
        {
            // Both overloads do no work and return an already completed task.
            return TaskEx.FromResult(default(object));
        }

        public Task RefreshFeedState()
        {
            return TaskEx.FromResult(default(object));
        }

        public Task<ICollection<Guid>> GetCachedSubscriptionIds()
        {
            return DataTask<ICollection<Guid>>(() => 
                                {
                                    // Only file names are read, so ids of empty or corrupt files
                                    // appear here although GetAll skips them.
                                    var filenames = _fileSystem.GetFiles(Path.Combine(RelativePath, "*"));
                                    var guids = from filename in filenames
                                                select new Guid(filename);
                                    return guids.ToList();
                                });
        }
    }
}
