/*
 * Wraps a WPF KeyEventArgs behind IKeyDownEventArgs, forwarding the key values and letting Handled
 * be read and set on the underlying event.
 */
using System.Windows.Input;

namespace DesktopClient.Tray.Controls.ViewModel
{
    internal class KeyDownEventArgs : IKeyDownEventArgs
    {
        private readonly KeyEventArgs _keyDownEventArgs;

        public Key Key => _keyDownEventArgs.Key;

        public Key SystemKey => _keyDownEventArgs.SystemKey;

        public bool Handled
        {
            get => _keyDownEventArgs.Handled;
            set => _keyDownEventArgs.Handled = value;
        }

        public KeyDownEventArgs(KeyEventArgs keyDownEventArgs)
        {
            // A null event is rejected here, so every property can read the wrapped instance
            // without checks.
            ArgumentNullException.ThrowIfNull(keyDownEventArgs, nameof(keyDownEventArgs));

            _keyDownEventArgs = keyDownEventArgs;
        }
    }
}
