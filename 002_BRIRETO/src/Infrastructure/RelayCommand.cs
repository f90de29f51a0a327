/*
 * Synchronous commands for the views. RelayCommand runs an Action, RelayCommand<T> an Action that
 * takes the command parameter. CanExecuteChanged is hooked to CommandManager.RequerySuggested, so
 * WPF re-queries CanExecute on input and after CommandManager.InvalidateRequerySuggested, which
 * RaiseCanExecuteChanged calls.
 */
using System;
using System.Windows.Input;

namespace BRIRETO.Infrastructure
{
    /// <summary>
    /// 동기 명령 (매개변수 없음)
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// 동기 명령 (매개변수 T)
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T?> _execute;
        private readonly Func<T?, bool>? _canExecute;

        public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// A parameter that is not a T (null included) is passed on as default(T).
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T value ? value : default) ?? true;

        public void Execute(object? parameter) => _execute(parameter is T value ? value : default);

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
