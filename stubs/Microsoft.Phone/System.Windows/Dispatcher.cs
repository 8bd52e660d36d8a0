// Stand-in for Silverlight's dispatcher on Windows Phone: one UI thread that runs
// queued actions in order, with its SynchronizationContext, and DispatcherTimer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<KeyValuePair<Action, bool>> queue = new BlockingCollection<KeyValuePair<Action, bool>>();
        private readonly Thread thread;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action.Key();
                }
                catch (Exception ex)
                {
                    Application.RaiseUnhandledException(ex);
                }
                if (action.Value)
                    LastActivity = DateTime.UtcNow;
            }
        }

        /// <summary>Stand-in phone: when the UI thread last finished an action other than a timer's tick.</summary>
        internal DateTime LastActivity { get; private set; }

        /// <summary>Stand-in phone: whether actions wait to run.</summary>
        internal bool HasPendingActions
        {
            get { return queue.Count > 0; }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        /// <summary>
        /// This stub's BeginInvoke returns nothing. Silverlight's returns a DispatcherOperation and
        /// has a further overload taking a Delegate and its arguments.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            queue.Add(new KeyValuePair<Action, bool>(action, true));
        }

        internal void BeginInvokeTick(Action action)
        {
            queue.Add(new KeyValuePair<Action, bool>(action, false));
        }
    }

    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            dispatcher.BeginInvoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }

    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled
        {
            get { return timer != null; }
        }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            var dispatcher = Deployment.Current.Dispatcher;
            var period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            timer = new Timer(_ => dispatcher.BeginInvokeTick(() =>
            {
                var handler = Tick;
                if (timer != null && handler != null)
                    handler(this, EventArgs.Empty);
            }), null, period, period);
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
