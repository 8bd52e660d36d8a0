/*
 * Extends ICommand with one parameterless method, FireCanExecuteChanged, for implementers to
 * provide.
 */
using System.Windows.Input;

namespace Selrolia.WindowsPhone.Infrastructure
{
    public interface IUpdatableCommand : ICommand
    {
        void FireCanExecuteChanged();
    }
}
