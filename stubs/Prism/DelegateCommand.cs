// Stands in for Prism's Prism.Commands.DelegateCommand and DelegateCommand<T>: only what ABSClient uses.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;

        public DelegateCommand(Action executeMethod)
        {
            // A null action is stored without a check here, while Prism's constructor throws.
            this.executeMethod = executeMethod;
        }

        // Nothing here changes whether a command can run, so the event never fires.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Execute();
        }

        public void Execute()
        {
            executeMethod();
        }
    }

    // Only named, as the type of MainWindowViewModel.COMChangeCommand; nothing creates one.
    public class DelegateCommand<T>
    {
    }
}
