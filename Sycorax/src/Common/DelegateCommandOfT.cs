/*
 * Wraps a typed action and predicate as a WPF ICommand, so bindings that pass an object parameter
 * reach strongly typed handlers. The explicit interface members convert the parameter with Cast
 * and forward it to the public typed overloads. Change notification is delegated to
 * CommandManager.RequerySuggested instead of being raised here.
 */
using System;
using System.Windows.Input;

namespace Sycorax.Common
{
    public sealed class DelegateCommand<T> : ICommand
    {
        private Action<T>      _execute;
        private Func<T, bool>  _canExecute;
        /// <summary>
        /// Computed once per closed generic type in the static constructor, so Cast does not query
        /// the type on every call.
        /// </summary>
        private static readonly bool IS_VALUE_TYPE;

        static DelegateCommand()
        {
            DelegateCommand<T>.IS_VALUE_TYPE = typeof(T).IsValueType;
        }

        public DelegateCommand(Action<T> execute) : this(execute, o => true) { }
        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            this._execute    = execute;
            this._canExecute = canExecute;
        }

        public bool CanExecute(T parameter)
        {
            return this._canExecute(parameter);
        }

        public void Execute(T parameter)
        {
            this._execute(parameter);
        }

        #region ICommand inplements
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return this.CanExecute(Cast(parameter));
        }

        void ICommand.Execute(object parameter)
        {
            this.Execute(Cast(parameter));
        }
        #endregion

        #region Convert
        private T Cast(object parameter)
        {
            // For a value type, a null parameter becomes default(T), for example 0 for int, since
            // unboxing null would throw. For reference types, null passes through the cast
            // unchanged.
            if (parameter == null && IS_VALUE_TYPE) return default(T);
            return (T)parameter;
        }
        #endregion
    }
}
