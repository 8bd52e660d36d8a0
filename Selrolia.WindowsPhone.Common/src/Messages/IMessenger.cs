/*
 * Defines a message bus keyed by type, where Post sends a message, Subscribe registers an Action
 * for that type, and Suppress takes only a type argument.
 */
using System;

namespace Selrolia.WindowsPhone.Messages
{
    public interface IMessenger
    {
        void Post<TMessage>(TMessage message);
        void Subscribe<TMessage>(Action<TMessage> callback);
        void Suppress<TMessage>();
    }
}
