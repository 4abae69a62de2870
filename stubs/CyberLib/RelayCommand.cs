// Stand-in for the maker's WPF control library: an ICommand made from an execute delegate and an
// optional can-execute delegate.
using System;
using System.Windows.Input;

namespace CyberLib
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> mExecute;
        private readonly Predicate<object> mCanExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            mExecute = execute;
            mCanExecute = canExecute;
        }

        // WPF asks again whenever input may have changed the answer (e.g. typing in a text box).
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return mCanExecute == null || mCanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            mExecute(parameter);
        }
    }
}
