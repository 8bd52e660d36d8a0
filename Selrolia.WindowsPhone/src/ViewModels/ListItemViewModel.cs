/*
 * Pairs one list item with the command a view runs when that item is selected.
 */
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace Selrolia.WindowsPhone.ViewModels
{
    public class ListItemViewModel<T>
    {
        public T Item { get; set; }
        public ICommand SelectCommand { get; set; }

        public ListItemViewModel(T item, ICommand selectCommand)
        {
            Item = item;
            SelectCommand = selectCommand;
        }
    }
}
