/*
 * Restores the main window to normal size and shows it in the taskbar. CanExecute is true only
 * while that window is minimized, and CanExecuteChanged is never raised.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace HardwareAgentAdmin.Commands
{
    public class ShowMainWindowCommand : ICommand
    {
        public void Execute(object parameter)
        {
            Application.Current.MainWindow.WindowState = WindowState.Normal;
            Application.Current.MainWindow.ShowInTaskbar = true;
        }

        public bool CanExecute(object parameter)
        {
            return Application.Current.MainWindow.WindowState == WindowState.Minimized;
        }

        public event EventHandler CanExecuteChanged;
    }
}
