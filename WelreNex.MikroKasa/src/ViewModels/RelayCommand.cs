/*
 * Adapts delegates to WPF's ICommand: the parameterless constructors wrap their action and
 * predicate into object-taking forms, CanExecute is true whenever no predicate was given, and
 * CanExecuteChanged handlers are handed to CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Jednoducha implementace <see cref="ICommand"/>.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> m_execute;
        private readonly Predicate<object> m_canExecute;

        public RelayCommand(Action execute)
            : this(_ => execute(), null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
            : this(_ => execute(), canExecute == null ? (Predicate<object>)null : _ => canExecute())
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            m_execute = execute;
            m_canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return m_canExecute == null || m_canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            m_execute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                // The class never raises this event itself; WPF raises RequerySuggested on its
                // own, and bound controls then call CanExecute again.
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }
    }
}
