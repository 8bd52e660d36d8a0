/*
 * Synchronous message bus keyed by the generic type argument: Subscribe appends a callback under
 * typeof(TMessage), and Post runs that type's callbacks in subscription order on the caller's
 * thread. Lookup uses the compile-time type, so a derived message posted as its base reaches base
 * subscribers only. Suppress blocks a type for the instance's lifetime.
 */
using System;
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Messages
{
    public class Messenger : IMessenger
    {
        private List<Type> suppressedTypes = new List<Type>();
        private IDictionary<Type, List<Delegate>> subscriptionMap = new Dictionary<Type, List<Delegate>>();

        public void Post<TMessage>(TMessage message)
        {
            if (suppressedTypes.Contains(typeof(TMessage)))
                return;

            // Copying to an array lets callbacks subscribe during dispatch without breaking the
            // loop; callbacks added this way first receive the next post.
            foreach (var subscription in GetSubscriptions(typeof(TMessage)).ToArray())
                ((Action<TMessage>)subscription)(message);
        }

        public void Suppress<TMessage>()
        {
            suppressedTypes.Add(typeof(TMessage));
        }

        public void Subscribe<TMessage>(Action<TMessage> callback)
        {
            GetSubscriptions(typeof(TMessage)).Add(callback);
        }

        private List<Delegate> GetSubscriptions(Type type)
        {
            List<Delegate> subscriptions;
            if (!subscriptionMap.TryGetValue(type, out subscriptions))
            {
                subscriptions = new List<Delegate>();
                subscriptionMap[type] = subscriptions;
            }

            return subscriptions;
        }
    }
}
