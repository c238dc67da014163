/*
 * Exposes the current WPF keyboard modifier state, which is read fresh on every access.
 */
using System.Windows.Input;

namespace DesktopClient.Tray.Resource
{
    class KeyboardResource : IKeyboardResource
    {
        public ModifierKeys ActiveModifiers
        {
            get
            {
                return Keyboard.Modifiers;
            }
        }
    }
}
