/*
 * Manages the lifecycle of subscriptions: create, read one by id or all, update, and unsubscribe
 * by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    public interface ISubscriptionService
    {
        /// <summary>
        /// Returns a Subscription, so callers use the result rather than the object they passed in.
        /// </summary>
        Task<Subscription> CreateSubscription(Subscription subscription);
        Task<Subscription> GetSubscription(Guid subscriptionGuid);
        Task UpdateSubscription(Subscription subscription);
        Task<IEnumerable<Subscription>> GetSubscriptions();
        /// <summary>
        /// Takes only the id, so callers need not load the subscription first.
        /// </summary>
        Task Unsubscribe(Guid subscriptionId);
    }
}
