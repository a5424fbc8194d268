/*
 * Wraps a parameterless action and an availability check as a WPF ICommand. Both Execute overloads
 * ignore any parameter and run the same action. CanExecuteChanged fires only when the owner calls
 * RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace Sycorax.Common
{
    public class DelegateCommand : ICommand
    {
        private Action execute;

        private Func<bool> canExecute;

        public bool CanExecute(object parameter)
        {
            return this.canExecute();
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        public void Execute(object parameter)
        {
            this.execute();
        }

        public void Execute()
        {
            this.execute();
        }

        /// <summary>
        /// With no check given, the command is always enabled, because the supplied predicate
        /// returns true.
        /// </summary>
        public DelegateCommand(Action execute) : this(execute, () => true)
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }
    }
}
