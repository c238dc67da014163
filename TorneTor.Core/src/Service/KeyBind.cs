/*
 * Represents a hot key as a virtual key plus modifier flags and converts it between the WM_HOTKEY
 * lParam layout, a numeric settings string and a readable label. The settings form packs the key
 * into the high 16 bits and the modifiers into the low 16 bits of one unsigned number, and
 * FromSettingsString reverses that. Display text is built from the keyboard driver's key names via
 * MapVirtualKey and GetKeyNameText, falling back to the enum name.
 */
using System.Text;

using Vanara.Extensions;
using Vanara.PInvoke;

using TorneTor.Localization.Features.UI.KeyConfiguration;


namespace TorneTor.Service {
    public readonly record struct KeyBind(User32.VK Key, User32.HotKeyModifiers Modifiers = 0) {
        public bool IsValid => Key != 0;


        public static KeyBind FromMsgLParam(nint lParam) {
            // WM_HOTKEY puts the modifiers in the low word of lParam and the virtual key in the
            // high word.
            return new KeyBind(
                (User32.VK)((lParam >> 16) & 0xffff),
                (User32.HotKeyModifiers)(lParam & 0xffff));
        }

        public static KeyBind FromSettingsString(string settingsString) {
            ArgumentException.ThrowIfNullOrWhiteSpace(settingsString);
            
            // Negative or non-numeric text fails the parse and throws; 0 maps to None.
            if (!uint.TryParse(settingsString, out uint keyBindSettingsValue)) {
                throw new ArgumentException($"{settingsString} is not a valid keybind string representation");
            }

            if (keyBindSettingsValue == 0) {
                return None;
            }

            return new KeyBind(
                (User32.VK)(keyBindSettingsValue >> 16),
                (User32.HotKeyModifiers)(keyBindSettingsValue & 0xffff));
        }


        public override string ToString() {
            return Key != 0 ? $"Key: {Key}, Modifiers: {Modifiers}" : "None";
        }


        /// <summary>
        /// Modifiers come first, each followed by " + ", then the key, e.g. Ctrl with A gives "Ctrl
        /// + A" under typical key names.
        /// </summary>
        public string ToDisplayString() {
            if (Key == 0)
                return KeyConfigurationMessages.KeyBindNone;

            var toStringBuilder = new StringBuilder();
            if (Modifiers != 0) {
                BuildModifiersList(toStringBuilder);
            }

            toStringBuilder.Append(VirtualKeyToString(Key));
            return toStringBuilder.ToString();
        }


        public string ToSettingsString() {
            // E.g. Ctrl+A: VK_A (0x41) shifted left 16 is 0x410000, OR MOD_CONTROL (0x2) gives
            // 0x410002, stored as "4259842".
            uint keyBindValue = ((uint)Key << 16) | (uint)Modifiers;
            
            return keyBindValue.ToString();
        }


        private void BuildModifiersList(StringBuilder toStringBuilder) {
            foreach (User32.HotKeyModifiers flag in Modifiers.GetFlags()) {
                if (flag != 0) {
                    toStringBuilder.Append($"{HotKeyModifierToString(flag)} + ");
                }
            }
        }


        private string HotKeyModifierToString(User32.HotKeyModifiers modifier) {
            if (modifier == 0) {
                return string.Empty;
            }
            
            // Only the four classic modifiers have a name; any other set flag throws
            // ArgumentOutOfRangeException.
            return modifier switch {
                User32.HotKeyModifiers.MOD_ALT => VirtualKeyToString(User32.VK.VK_MENU),
                User32.HotKeyModifiers.MOD_CONTROL => VirtualKeyToString(User32.VK.VK_CONTROL),
                User32.HotKeyModifiers.MOD_SHIFT => VirtualKeyToString(User32.VK.VK_SHIFT),
                User32.HotKeyModifiers.MOD_WIN => VirtualKeyToString(User32.VK.VK_LWIN),
                _ => throw new ArgumentOutOfRangeException(nameof(modifier), modifier, null)
            };
        }


        public static string VirtualKeyToString(User32.VK key) {
            var keyNameBuffer = new StringBuilder(50);
            
            uint scanCode = User32.MapVirtualKey((uint)key, User32.MAPVK.MAPVK_VK_TO_VSC);
            // A zero scan code means the key has no mapping on the current layout, so the enum
            // name is used; the same fallback applies when GetKeyNameText finds no name.
            if (scanCode == 0)
                return key.ToString();

            // GetKeyNameText expects the scan code in bits 16 to 23 of its parameter.
            int keyNameParam = (int)scanCode << 16;
            // Bit 24 marks an extended key, so it is not named as its numeric keypad twin.
            if (key is User32.VK.VK_PRIOR or User32.VK.VK_NEXT or User32.VK.VK_END or User32.VK.VK_HOME
                or User32.VK.VK_LEFT or User32.VK.VK_UP or User32.VK.VK_RIGHT or User32.VK.VK_DOWN
                or User32.VK.VK_INSERT or User32.VK.VK_DELETE)
                keyNameParam |= 1 << 24;
            var keyNameLength = User32.GetKeyNameText(keyNameParam, keyNameBuffer, keyNameBuffer.Capacity);
            if (keyNameLength == 0)
                return key.ToString();

            return keyNameBuffer.ToString(0, keyNameLength);
        }

        public static KeyBind None => new(0, 0);
    }
}
