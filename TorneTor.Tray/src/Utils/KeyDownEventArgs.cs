/*
 * Exposes the key, the system key and the handled flag of a WPF key event through an interface,
 * without copying them.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TorneTor.Tray.Utils
{
    internal class KeyDownEventArgs(KeyEventArgs keyDownEventArgs) : IKeyDownEventArgs
    {
        /// <summary>
        /// A null argument is rejected at construction.
        /// </summary>
        private readonly KeyEventArgs _keyDownEventArgs = keyDownEventArgs ?? throw new ArgumentNullException(nameof(keyDownEventArgs));

        public Key Key => _keyDownEventArgs.Key;
        public Key SystemKey => _keyDownEventArgs.SystemKey;
        public bool Handled
        {
            get => _keyDownEventArgs.Handled;
            // Writes through, which stops further WPF routing of the event.
            set => _keyDownEventArgs.Handled = value;
        }
    }
}
