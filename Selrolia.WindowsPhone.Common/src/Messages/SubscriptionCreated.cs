/*
 * Message carrying a newly created Subscription, which is set only through its constructor.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class SubscriptionCreated
    {
        public SubscriptionCreated(Subscription subscription)
        {
            Subscription = subscription;
        }

        public Subscription Subscription { get; private set; }
    }
}
