/*
 * A list view model that loads more on request and publishes its load state, its last exception
 * and a state-change event.
 */
using System;
using System.Windows.Input;

namespace Selrolia.WindowsPhone.ViewModels
{
    public interface IRemoteListViewModel
    {
        ICommand LoadMoreCommand { get; }

        void LoadMore();

        ListLoadState State { get; }

        Exception Exception { get; }

        event EventHandler StateChanged;
    }
}
