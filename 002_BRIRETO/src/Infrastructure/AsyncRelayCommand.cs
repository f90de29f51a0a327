/*
 * Asynchronous commands for the views. AsyncRelayCommand awaits a Func<Task>, AsyncRelayCommand<T>
 * a Func<T, Task> given the command parameter; Execute is async void, as ICommand requires, so an
 * exception the delegate does not catch goes to the dispatcher. CanExecuteChanged is hooked to
 * CommandManager.RequerySuggested, and RaiseCanExecuteChanged calls
 * CommandManager.InvalidateRequerySuggested.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BRIRETO.Infrastructure
{
    /// <summary>
    /// 비동기 명령 (매개변수 없음)
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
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

        public async void Execute(object? parameter)
        {
            await _execute();
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// 비동기 명령 (매개변수 T)
    /// </summary>
    public class AsyncRelayCommand<T> : ICommand
    {
        private readonly Func<T?, Task> _execute;
        private readonly Func<T?, bool>? _canExecute;

        public AsyncRelayCommand(Func<T?, Task> execute, Func<T?, bool>? canExecute = null)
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

        public async void Execute(object? parameter)
        {
            await _execute(parameter is T value ? value : default);
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
