/*
 * Forwards events to a handler held only through a WeakReference, so the event source keeps the
 * listener alive but not the handler. Each listener subscribes its own OnEvent through a
 * caller-supplied add delegate at construction. When an event arrives after the handler has been
 * collected, OnEvent unsubscribes itself through the remove delegate, and Dispose does the same on
 * demand. Forwarding lasts only while the handler delegate object passed in is still referenced
 * elsewhere.
 */
using System;

namespace Selrolia.WindowsPhone.Infrastructure
{
    public class WeakEventListener<TEventArgs> : IDisposable
        where TEventArgs : EventArgs
    {
        private readonly WeakReference weakReference;
        private readonly Action<EventHandler<TEventArgs>> removeHandler;

        public WeakEventListener(EventHandler<TEventArgs> handler, Action<EventHandler<TEventArgs>> addHandler, Action<EventHandler<TEventArgs>> removeHandler)
        {
            weakReference = new WeakReference(handler);
            this.removeHandler = removeHandler;
            // Subscribing here makes the listener live as soon as it exists; each Dispose call in
            // this class invokes the remove delegate again.
            addHandler(OnEvent);
        }

        private void OnEvent(object sender, TEventArgs e)
        {
            var handler = weakReference.Target as EventHandler<TEventArgs>;
            if (handler == null)
            {
                removeHandler(OnEvent);
                return;
            }

            handler(sender, e);
        }

        public void Dispose()
        {
            removeHandler(OnEvent);
        }
    }

    /// <summary>
    /// For events whose delegate type is not EventHandler&lt;TEventArgs&gt;, the converter wraps
    /// OnEvent in that type. The one wrapped instance is kept so the remove call gets the same
    /// delegate that was added.
    /// </summary>
    public class WeakEventListener<TEventHandler, TEventArgs> : IDisposable
        where TEventHandler : class
        where TEventArgs : EventArgs
    {
        private readonly WeakReference weakReference;
        private Action<TEventHandler> removeHandler;
        private TEventHandler typedHandler;

        public WeakEventListener(EventHandler<TEventArgs> handler, Func<EventHandler<TEventArgs>, TEventHandler> converter, Action<TEventHandler> addHandler, Action<TEventHandler> removeHandler)
        {
            typedHandler = converter(OnEvent);
            weakReference = new WeakReference(handler);
            this.removeHandler = removeHandler;
            addHandler(typedHandler);
        }

        private void OnEvent(object sender, TEventArgs e)
        {
            var handler = (EventHandler<TEventArgs>)weakReference.Target;
            if (handler == null)
            {
                // Clearing removeHandler after the first removal makes later events and repeated
                // Dispose calls do nothing.
                if (removeHandler != null)
                {
                    removeHandler(typedHandler);
                    removeHandler = null;
                }
            }
            else
            {
                handler(sender, e);
            }
        }

        public void Dispose()
        {
            if (removeHandler != null)
            {
                removeHandler(typedHandler);
                removeHandler = null;
            }
        }
    }
}
