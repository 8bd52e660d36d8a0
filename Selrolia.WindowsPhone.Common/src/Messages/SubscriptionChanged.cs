/*
 * Message carrying one Subscription in a private field; the property has both a getter and a
 * setter, so receivers can replace the instance.
 */
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Messages
{
    public class SubscriptionChanged
    {
        private Subscription subscription;

        public SubscriptionChanged(Subscription subscription)
        {
            this.subscription = subscription;
        }

        public Subscription Subscription
        {
            get { return subscription; }
            set { subscription = value; }
        }
    }
}
