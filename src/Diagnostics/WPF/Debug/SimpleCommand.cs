using System;
using System.Windows.Input;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Debug
{
    /// <summary>
    /// A command that runs its Action, always enabled.
    /// </summary>
    public class SimpleCommand : ICommand
    {
        public Action Command { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            Command();
        }
    }
}
