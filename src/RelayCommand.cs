using System;
using System.Windows.Input;

namespace EyefinityPro
{
    /// <summary>
    /// Handles 1 argument.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        /// <summary>
        /// With no predicate, CanExecute is true for every parameter of type T or null.
        /// </summary>
        public RelayCommand(Action<T> action) : this(action, DefaultCanExecute_)
        {
        }

        public RelayCommand(Action<T> action, Predicate<T> canExecute)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            ExecuteAction_ = action;
            CanExecute_ = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Listeners are forwarded to CommandManager.RequerySuggested, so re-evaluation follows
            // WPF's own requery timing and cannot be raised for this command alone.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A parameter that is neither null nor a T gives false; null reaches the predicate as
            // default(T).
            return (parameter is T || parameter == null) && CanExecute_(parameter is T ? (T)parameter : default(T));
        }

        public void Execute(object parameter)
        {
            // A parameter of the wrong type, or null when T is a value type, is ignored without
            // error.
            if (parameter is T || (parameter == null && default(T) == null))
            {
                ExecuteAction_((T)parameter);
            }
        }

        protected static readonly Predicate<T> DefaultCanExecute_ = o => { return true; };
        private readonly Action<T> ExecuteAction_;
        private readonly Predicate<T> CanExecute_;
    }

    /// <summary>
    /// Just pass in a generic object.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action<object> action) : base(action, DefaultCanExecute_)
        {
        }

        public RelayCommand(Action<object> action, Predicate<object> canExecute) : base(action, canExecute)
        {
        }
    }
}
