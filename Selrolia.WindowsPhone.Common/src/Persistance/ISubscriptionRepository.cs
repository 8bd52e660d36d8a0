/*
 * Persists subscriptions: get one by id or all, create, update one or many, and delete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Persistance
{
    public interface ISubscriptionRepository
    {
        Task<Subscription> Get(Guid subscriptionGuid);
        /// <summary>
        /// Returns the created subscription, which callers use in place of their input.
        /// </summary>
        Task<Subscription> Create(Subscription subscription);
        Task Update(Subscription subscription);
        /// <summary>
        /// Updates a batch of subscriptions in one call instead of repeated Update calls.
        /// </summary>
        Task UpdateAll(IEnumerable<Subscription> subscription);
        Task Delete(Subscription subscription);
        Task<IEnumerable<Subscription>> GetAll();
    }
}
