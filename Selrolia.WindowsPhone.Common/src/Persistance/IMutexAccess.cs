/*
 * Get returns an IDisposable, so callers can scope access with a using block and end it on
 * Dispose.
 */
using System;

namespace Selrolia.WindowsPhone.Persistance
{
    public interface IMutexAccess
    {
        IDisposable Get();
    }
}
