/*
 * Message with a fixed optional subscription id and a settable IsPinned flag that a synchronous
 * receiver can fill in.
 */
using System;

namespace Selrolia.WindowsPhone.Messages
{
    public class QueryLiveTile
    {
        public QueryLiveTile(Guid? subscriptionId)
        {
            SubscriptionId = subscriptionId;
        }

        public bool IsPinned { get; set; }

        public Guid? SubscriptionId { get; private set; }
    }
}
