/*
 * Turns WPF key events into the key-down wrapper from the controls view model.
 */
using System.Windows.Input;

namespace DesktopClient.Tray.Windows.Login.Forms.ViewModel
{
    public class KeyEventArgsConverter : IKeyEventArgsConverter
    {
        public Controls.ViewModel.IKeyDownEventArgs Convert(KeyEventArgs args)
        {
            return new Controls.ViewModel.KeyDownEventArgs(args);
        }
    }
}
