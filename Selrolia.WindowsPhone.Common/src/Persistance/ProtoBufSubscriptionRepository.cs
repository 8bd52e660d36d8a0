/*
 * Keeps the subscription list in memory and persists it as one protobuf-serialized file under the
 * relative path "subscriptions". The first read loads the file on a pool thread under the mutex
 * from mutexAccess and caches the resulting task, so every later call shares the same collection
 * instance. Mutations change that shared collection under its SyncRoot lock, then Save rewrites
 * the whole file from it. A faulted load is not kept, so the next call tries the load again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Model;
using ProtoBuf.Meta;
using System.IO;
using Selrolia.WindowsPhone.Extensions;

namespace Selrolia.WindowsPhone.Persistance
{
    public class ProtoBufSubscriptionRepository : ISubscriptionRepository
    {
        private const string RelativePath = "subscriptions";
        private object lockObject = new object();

        IMutexAccess mutexAccess;
        IFileSystem fileSystem;
        /// <summary>
        /// Shared load task; once it completes, every caller works on the one collection it holds.
        /// </summary>
        Task<ICollection<Subscription>> getAllCache;
        RuntimeTypeModel typeModel;

        public ProtoBufSubscriptionRepository(IMutexAccess mutexAccess, IFileSystem fileSystem)
        {
            this.mutexAccess = mutexAccess;
            this.fileSystem = fileSystem;

            typeModel = TypeModel.Create();
            RegisterSerializers(typeModel);
        }

        private static void RegisterSerializers(RuntimeTypeModel model)
        {
            // The framework types are written through surrogate classes, and MediaType is written
            // as its underlying value.
            model.Add(typeof(DateTimeOffset), false).SetSurrogate(typeof(DateTimeOffsetSurrogate));
            model.Add(typeof(System.Net.NetworkCredential), false).SetSurrogate(typeof(NetworkCredentialSurrogate));
            model.Add(typeof(Model.MediaType), false).EnumPassthru = true;

            model.Add(typeof(Model.Subscription), true);
            model.Add(typeof(SubscriptionCacheSummary), true);
        }

        /// <summary>
        /// Runs the work on the thread pool while holding the disposable returned by
        /// mutexAccess.Get(), which is released when the work ends or throws.
        /// </summary>
        protected Task DataTask(Action func)
        {
            return TaskEx.Run(() =>
            {
                using (mutexAccess.Get())
                    func();
            });
        }
        protected Task<T> DataTask<T>(Func<T> func)
        {
            return TaskEx.Run<T>(() =>
            {
                using (mutexAccess.Get())
                    return func();
            });
        }

        public async Task<Subscription> Get(Guid subscriptionGuid)
        {
            // Returns null when no subscription has that Guid.
            return (await GetAll())
                .FirstOrDefault(s => s.Guid == subscriptionGuid);
        }


        public async Task<Subscription> Create(Subscription subscription)
        {
            await ModifySubscriptions(subs => subs.Add(subscription));
            await Save();
            return subscription;
        }

        /// <summary>
        /// The argument is not read; the whole cached collection is written as it stands.
        /// </summary>
        public async Task Update(Subscription subscription)
        {
            await Save();
        }

        public async Task UpdateAll(IEnumerable<Subscription> subscriptions)
        {
            await Save();
        }

        async Task Save()
        {
            var subs = await GetAllInternal();
            using (mutexAccess.Get())
            using (var stream = fileSystem.OpenWrite(RelativePath))
            lock (((System.Collections.ICollection)subs).SyncRoot)
            {
                typeModel.Serialize(stream, subs);
            }
        }

        public async Task Delete(Subscription subscription)
        {
            await ModifySubscriptions(subs => subs.Remove(subscription));
            await Save();
        }

        async Task ModifySubscriptions(Action<ICollection<Subscription>> modifier)
        {
            var subs = await GetAllInternal();
                lock (((System.Collections.ICollection)subs).SyncRoot)
                {
                    modifier(subs);
                }
        }

        public async Task<IEnumerable<Subscription>> GetAll()
        {
            var subs = await GetAllInternal();
                return subs.LinqLock();
        }

        public Task<ICollection<Subscription>> GetAllInternal()
        {
            // Double-checked: the unlocked test skips the lock once the load exists, and the
            // locked test stops two threads from starting two loads.
            if (getAllCache != null && !getAllCache.IsFaulted)
                return getAllCache;

            lock (lockObject)
            {
                if (getAllCache != null && !getAllCache.IsFaulted)
                    return getAllCache;

                return (getAllCache = DataTask(() =>
                {
                    // With no file yet, an empty list starts the store, and the first Save creates
                    // the file.
                    if (!fileSystem.FileExists(RelativePath))
                        return new List<Subscription>();

                    using (Stream stream = fileSystem.OpenRead(RelativePath))
                        return (ICollection<Subscription>)typeModel.Deserialize(stream, new List<Subscription>(), typeof(ICollection<Subscription>));
                }));
            }
        }
    }
}
