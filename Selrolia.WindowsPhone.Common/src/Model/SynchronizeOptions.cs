/*
 * Flags steering a cache synchronization; members are powers of two so they combine bitwise.
 */
using System;

namespace Selrolia.WindowsPhone.Model
{
    [Flags]
    public enum SynchronizeOptions
    {
        None = 0,
        AlbumArt = 1,
        IgnoreCache = 2,
        SkipPendingSynchronization = 4,
        /// <summary>
        /// Remote equals IgnoreCache (2), adding no new bit.
        /// </summary>
        Remote = IgnoreCache
    }
}
