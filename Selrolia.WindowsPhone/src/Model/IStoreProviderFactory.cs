/*
 * Supplies every store provider, plus a default and a custom one.
 */
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Model
{
    public interface IStoreProviderFactory
    {
        IEnumerable<IStoreProvider> Providers { get; }

        IStoreProvider DefaultProvider { get; }

        IStoreProvider CustomProvider { get; }
    }
}
