/*
 * Stores cached feeds keyed by subscription id, with CRUD operations, a list of cached ids and a
 * refresh of stored feed state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Persistance
{
    public interface IFeedCacheRepository
    {
        Task<ICollection<Guid>> GetCachedSubscriptionIds();
        Task<Feed> Get(Guid subscriptionGuid);
        /// <summary>
        /// Returns the stored feed, so callers keep the result rather than their input.
        /// </summary>
        Task<Feed> Create(Feed feed);
        Task Update(Feed feed);
        Task Delete(Feed feed);
        Task<ICollection<Feed>> GetAll();

        /// <summary>
        /// The parameterless overload takes no ids, while the params overload refreshes only the
        /// listed subscriptions.
        /// </summary>
        Task RefreshFeedState();
        Task RefreshFeedState(params Guid[] subscriptionIds);
    }
}
