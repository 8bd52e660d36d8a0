/*
 * The load phases of a remote list; Ready is an alias of None.
 */
using System.Windows;

namespace Selrolia.WindowsPhone.ViewModels
{
    public enum ListLoadState
    {
        None = 0,
        Loading = 1,
        Loaded = 2,
        Error = 3,
        Ready = None,
    }
}
