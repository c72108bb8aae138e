/*
 * Adapts delegates to WPF's ICommand. The generic form converts the untyped command parameter to T
 * before calling the delegates. Neither form re-queries on its own, so callers must call
 * RaiseCanExecuteChanged when the state the predicate reads changes.
 */
using System;
using System.Windows.Input;

namespace FenroDex.ViewModels
{
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter)
        {
            if (parameter is not T value)
            {
                // A parameter of the wrong type is rejected, and so is null when T is a
                // non-nullable value type. For example, RelayCommand<int> given null returns false
                // here. Null is accepted only for reference or nullable T, where it becomes
                // default.
                if (parameter != null || default(T) != null)
                {
                    return false;
                }

                value = default!;
            }

            return _canExecute?.Invoke(value) ?? true;
        }

        /// <summary>
        /// This does not consult _canExecute. It relies on the binding having checked CanExecute
        /// first, and it silently does nothing for a parameter of the wrong type.
        /// </summary>
        public void Execute(object? parameter)
        {
            if (parameter is not T value)
            {
                if (parameter != null || default(T) != null)
                {
                    return;
                }

                value = default!;
            }

            _execute.Invoke(value);
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        /// <summary>
        /// Unlike the generic version, this rechecks the predicate, so a direct call while it
        /// returns false does nothing.
        /// </summary>
        public void Execute(object? parameter)
        {
            if (CanExecute(parameter))
            {
                _execute.Invoke();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
