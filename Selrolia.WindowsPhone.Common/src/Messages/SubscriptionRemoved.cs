/*
 * Message carrying a non-nullable subscription Guid, fixed at construction through a private
 * setter.
 */
using System;

namespace Selrolia.WindowsPhone.Messages
{
    public class SubscriptionRemoved
    {
        public SubscriptionRemoved(Guid subscriptionId)
        {
            SubscriptionId = subscriptionId;
        }

        public Guid SubscriptionId { get; private set; }
    }
}
