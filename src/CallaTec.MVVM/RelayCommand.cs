using System;
using System.Threading;
using System.Windows.Input;

namespace CallaTec.MVVM
{
    /// <summary>
    /// Command that runs the given action. CanExecuteChanged is raised by RaiseCanExecuteChanged
    /// on the thread that built the command, and also whenever WPF's CommandManager suggests a
    /// requery, since several can-execute tests read state that raises nothing.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
        private readonly SynchronizationContext _context;
        private EventHandler _canExecuteChanged;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
            _context = SynchronizationContext.Current;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                _canExecuteChanged += value;
                AddRequerySuggested(value);
            }
            remove
            {
                _canExecuteChanged -= value;
                RemoveRequerySuggested(value);
            }
        }

        // WPF types stay inside these bodies, so the class loads where WPF is absent.
        private static void AddRequerySuggested(EventHandler handler)
        {
            CommandManager.RequerySuggested += handler;
        }

        private static void RemoveRequerySuggested(EventHandler handler)
        {
            CommandManager.RequerySuggested -= handler;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            if (_context == null || _context == SynchronizationContext.Current)
                OnCanExecuteChanged(null);
            else
                _context.Post(OnCanExecuteChanged, null);
        }

        private void OnCanExecuteChanged(object state)
        {
            EventHandler handler = _canExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
