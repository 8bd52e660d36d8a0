/*
 * Message carrying an optional subscription id; null is allowed because the id is a nullable Guid.
 */
using System;

namespace Selrolia.WindowsPhone.Messages
{
    public class PinToStart
    {
        public PinToStart(Guid? subscriptionId)
        {
            SubscriptionId = subscriptionId;
        }

        public Guid? SubscriptionId { get; private set; }
    }
}
