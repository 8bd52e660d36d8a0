/*
 * Presents a paged list that is loaded from a remote source. Each LoadMore call awaits the current
 * page function and wraps every returned item in a ListItemViewModel that shares one select
 * command. It then swaps in the next-page function until the source reports no more results. State
 * is Loading during a fetch and afterwards becomes Loaded, Error or its prior value. Each state
 * change raises StateChanged and change notifications for the three visibility flags. Picking an
 * item through the shared command sets SelectedItem, which raises SelectedItemChanged for the
 * owner.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Selrolia.WindowsPhone.Infrastructure;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class RemoteListViewModel<TItem> : NotifyBase, IRemoteListViewModel
    {
        private readonly ObservableCollection<ListItemViewModel<TItem>> items = new ObservableCollection<ListItemViewModel<TItem>>();
        /// <summary>
        /// Function for the next page. It becomes null once the last page has arrived, which makes
        /// CanLoad false and turns LoadMore into a no-op.
        /// </summary>
        private Func<Task<RemoteList<TItem>>> source;
        private readonly DelegateCommand loadMoreCommand;
        private DelegateCommand<TItem> selectCommand;
        private TItem selectedItem;

        public event EventHandler SelectedItemChanged;

        public ObservableCollection<ListItemViewModel<TItem>> Items
        {
            get { return items; }
        }

        public TItem SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                // Raised on every assignment, even when the value is unchanged, so clearing with
                // the default value also notifies listeners.
                OnSelectedItemChanged();
            }
        }

        private void OnSelectedItemChanged()
        {
            var handler = this.SelectedItemChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void ClearSelection()
        {
            this.SelectedItem = default(TItem);
        }


        public RemoteListViewModel(Func<Task<RemoteList<TItem>>> source)
        {
            this.source = source;
            this.loadMoreCommand = new DelegateCommand(LoadMore, () => CanLoad);
            this.selectCommand = new DelegateCommand<TItem>(item =>
                {
                    this.SelectedItem = item;
                });
        }

        public ICommand LoadMoreCommand
        {
            get { return loadMoreCommand; }
        }

        public async void LoadMore()
        {
            if (CanLoad)
            {
                // Saved so that a cancelled fetch puts the list back where it was, for example
                // Loaded after an earlier page, instead of leaving it in Loading.
                var cachedLoadState = this.State;
                this.Exception = null;
                // Setting Loading before the await makes CanLoad false, so a second LoadMore
                // issued while this one is pending returns without fetching.
                State = ListLoadState.Loading;

                try
                {
                    var results = await source();
                    foreach (var item in results.Items)
                    {
                        items.Add(new ListItemViewModel<TItem>(item, this.selectCommand));
                    }

                    source = results.HasMoreResults ? results.LoadNextResults : null;

                    this.State = ListLoadState.Loaded;
                }
                catch(OperationCanceledException)
                {
                    this.State = cachedLoadState;
                }
                catch (Exception exception)
                {
                    // Source is left unchanged on failure, so a later LoadMore asks for the same
                    // page again.
                    this.Exception = exception;
                    this.State = ListLoadState.Error;
                }
            }
        }

        public Exception Exception { get; private set; }

        private bool CanLoad
        {
            get { return source != null && State != ListLoadState.Loading; }
        }

        public event EventHandler StateChanged;

        private ListLoadState state;
        public ListLoadState State
        {
            get { return state; }
            set
            {
                state = value;
                OnStateChanged();

                OnPropertiesChanged("ResultsVisible", "EmptyMessageVisible", "ErrorMessageVisible");
            }
        }

        public bool ResultsVisible
        {
            // Example: if the second page fails after 20 items have arrived, the state is Error
            // with items present. Results stay visible and ErrorMessageVisible stays false.
            get { return (state == ListLoadState.Loading || state == ListLoadState.Loaded || state == ListLoadState.Error) && items.Count > 0; }
        }

        public bool EmptyMessageVisible
        {
            get { return state == ListLoadState.Loaded && items.Count == 0; }
        }

        public bool ErrorMessageVisible
        {
            get { return state == ListLoadState.Error && items.Count == 0; }
        }

        private void OnStateChanged()
        {
            var handler = this.StateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
