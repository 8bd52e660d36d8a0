/*
 * An observable collection that also carries a title, a load state and an expand command, so a
 * view can bind to the items and to these header values on one object. Every collection change
 * raises a PropertyChanged notification for Count, and clearing the list resets the load state to
 * None before the items are removed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class ListViewModel<T> : ObservableCollection<T>, INotifyPropertyChanged
    {
        ListLoadState state;
        string title;
        ICommand expandCommand;

        public ListViewModel(string title, ICommand expandCommand)
        {
            this.expandCommand = expandCommand;
            this.title = title;

            // The collection subscribes to its own CollectionChanged event, so bindings to Count
            // follow Add, Remove and Clear.
            CollectionChanged += OnCollectionChanged;
        }

        void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
        }

        public ListLoadState State
        {
            get { return state; }
            set 
            { 
                state = value;
                OnPropertyChanged("State");
            }
        }
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                OnPropertyChanged("Title");
            }
        }
        public ICommand ExpandCommand
        {
            get { return expandCommand; }
        }

        /// <summary>
        /// Adds items one at a time through Add, so each item raises its own CollectionChanged
        /// event and Count notification. An empty sequence changes nothing.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no argument is passed. The
        /// setters in this class pass their names explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string property = "")
        {
            OnPropertyChanged(new PropertyChangedEventArgs(property));
        }

        protected override void ClearItems()
        {
            // State is reset first, so its notification fires before the collection's Reset
            // change.
            State = ListLoadState.None;
            base.ClearItems();
        }
    }
}
