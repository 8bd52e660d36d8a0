/*
 * Builds commands from delegates, with or without a typed parameter. DelegateCommandBase decides
 * CanExecute from a counter of open disable scopes combined with the subclass's predicate. It
 * raises CanExecuteChanged when a scope opens or closes, or when the owner calls
 * FireCanExecuteChanged. Execute runs the action without checking CanExecute itself.
 */
using System;

namespace Selrolia.WindowsPhone.Infrastructure
{
    /// <summary>
    /// A command that runs an action; it can execute while its observable says so and
    /// no DisableCanExecute scope is open.
    /// </summary>
    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action execute;
        private readonly Func<bool> canExecuteObservable;

        public DelegateCommand(Action execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecuteObservable)
        {
            this.execute = execute;
            this.canExecuteObservable = canExecuteObservable;
        }

        protected override bool CanExecuteCore(object parameter)
        {
            // With no predicate, only the disable counter governs CanExecute. Otherwise the
            // predicate is called every time CanExecute is asked.
            return canExecuteObservable == null || canExecuteObservable();
        }

        public override void Execute(object parameter)
        {
            execute();
        }
    }

    /// <summary>
    /// A command that runs an action on its parameter.
    /// </summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecuteObservable;

        public DelegateCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecuteObservable)
        {
            this.execute = execute;
            this.canExecuteObservable = canExecuteObservable;
        }

        protected override bool CanExecuteCore(object parameter)
        {
            // The parameter is cast to T, so a null parameter with a value-type T makes the
            // unboxing throw NullReferenceException.
            return canExecuteObservable == null || canExecuteObservable((T)parameter);
        }

        public override void Execute(object parameter)
        {
            execute((T)parameter);
        }
    }

    public abstract class DelegateCommandBase : IUpdatableCommand
    {
        /// <summary>
        /// The number of disable scopes currently open. CanExecute is false while it is above zero.
        /// </summary>
        private int disabledCount;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // The counter is checked first, so the predicate is not called while a scope is open.
            return disabledCount == 0 && CanExecuteCore(parameter);
        }

        protected abstract bool CanExecuteCore(object parameter);

        public abstract void Execute(object parameter);

        public void FireCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keeps the command from executing until the returned scope is disposed.
        /// </summary>
        public IDisposable DisableCanExecute()
        {
            // Scopes nest by counting: with two open scopes, both must be disposed (2, then 1,
            // then 0) before the command can execute again.
            disabledCount++;
            FireCanExecuteChanged();
            return new EnableOnDispose(this);
        }

        private class EnableOnDispose : IDisposable
        {
            /// <summary>
            /// Set to null after the first Dispose, so disposing a scope twice decrements the
            /// counter only once.
            /// </summary>
            private DelegateCommandBase command;

            public EnableOnDispose(DelegateCommandBase command)
            {
                this.command = command;
            }

            public void Dispose()
            {
                if (command != null)
                {
                    command.disabledCount--;
                    command.FireCanExecuteChanged();
                    command = null;
                }
            }
        }
    }
}
