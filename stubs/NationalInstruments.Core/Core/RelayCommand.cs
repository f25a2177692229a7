// Stand-in for the outside framework's command that relays execution to a delegate.
using System;
using System.Windows.Input;

namespace NationalInstruments.Core
{
    /// <summary>A command that is always executable and runs the given action.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        /// <summary>Creates the command.</summary>
        public RelayCommand(Action<object> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>Never raised: the command can always execute.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        /// <inheritdoc />
        public bool CanExecute(object parameter) => true;

        /// <inheritdoc />
        public void Execute(object parameter) => _execute(parameter);
    }
}
