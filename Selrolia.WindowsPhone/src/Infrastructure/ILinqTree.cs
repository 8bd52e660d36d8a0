/*
 * A tree node contract: a node enumerates its children and exposes its parent.
 */
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Infrastructure
{
    public interface ILinqTree<T>
    {
        IEnumerable<T> Children(); 

        T Parent { get; }
    }
}
