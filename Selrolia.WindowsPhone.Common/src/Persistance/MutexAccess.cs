/*
 * Guards a shared resource with a named system mutex, so processes that open the same name exclude
 * each other. Get blocks until the mutex is owned and returns a token; disposing the token
 * releases ownership, so callers wrap the guarded work in a using block.
 */
using System;
using System.Threading;

namespace Selrolia.WindowsPhone.Persistance
{
    public class MutexAccess : IMutexAccess
    {
        private readonly string mutexName;
        private readonly TimeSpan timeout;

        private Mutex mutex;

        public MutexAccess(string mutexName, TimeSpan timeout)
        {
            this.mutexName = mutexName;
            this.mutex = new Mutex(false, mutexName);
            this.timeout = timeout;
        }

        public IDisposable Get()
        {
            try
            {
                // An abandoned mutex still grants ownership to the waiter, so that exception is
                // swallowed and a Releaser is returned. A timeout's message lacks the word, so it
                // is rethrown.
                if (!mutex.WaitOne(timeout))
                    throw new InvalidOperationException("Timed out waiting for mutex " + mutexName);
            }
            catch (Exception e)
            {
                if (!IsAbandonedMutexException(e))
                    throw;
            }

            return new Releaser(this.mutexName, this.mutex);
        }

        /// <summary>
        /// Another instance of the same application may have abandoned on this mutex,
        /// which can cause an exception when attempting to wait for it.
        /// </summary>
        private static bool IsAbandonedMutexException(Exception ex)
        {
            return ex.Message.IndexOf("abandoned", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        class Releaser : IDisposable
        {
            private Mutex mutex;
            private readonly string mutexName;

            public Releaser(string mutexName, Mutex mutex)
            {
                this.mutex = mutex;
                this.mutexName = mutexName;
            }

            public void Dispose()
            {
                // A second Dispose throws instead of releasing twice. Only ownership is released;
                // the Mutex stays open for later Get calls.
                if (mutex == null)
                    throw new ObjectDisposedException("Releaser");

                mutex.ReleaseMutex();
                mutex = null;
            }
        }
    }
}
