/*
 * Exposes the modifier keys currently held, read live from WPF's Keyboard class.
 */
using System.Windows.Input;

namespace TorneTor.Tray.Resource
{
    internal class KeyboardResource : IKeyboardResource
    {
        public ModifierKeys ActiveModifiers => Keyboard.Modifiers;
    }
}
