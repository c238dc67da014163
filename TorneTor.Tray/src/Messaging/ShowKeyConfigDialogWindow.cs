/*
 * Key configuration dialog request carrying the current key bind, the keys that clear or confirm
 * input, and the binds that may not be chosen. ToSettings forwards these together with title and
 * message.
 */
using TorneTor.Service;
using TorneTor.Utils.Dialog;
using Vanara.PInvoke;

namespace TorneTor.Tray.Messaging {
    public class ShowKeyConfigDialogWindow : ShowDialogWindow<KeyConfigDialogResult> {

        public KeyBind KeyBind { get; }
        public User32.VK[] ClearKeys { get; }
        public User32.VK[] ConfirmKeys { get; }
        public KeyBind[] ForbiddenKeyBinds { get; }

        public ShowKeyConfigDialogWindow() { }

        /// <summary>
        /// Leaves the base state-change options at their defaults: both flags false, label null.
        /// ToSettings does not pass them on.
        /// </summary>
        public ShowKeyConfigDialogWindow(string title, string message, KeyBind keyBind, User32.VK[] clearKeys, User32.VK[] confirmKeys, KeyBind[] forbiddenKeyBinds) : base(title, message) {
            KeyBind = keyBind;
            ClearKeys = clearKeys;
            ConfirmKeys = confirmKeys;
            ForbiddenKeyBinds = forbiddenKeyBinds;
        }

        public KeyConfigDialogSettings ToSettings() {
            return new KeyConfigDialogSettings(this.Title, this.Message, this.KeyBind, this.ClearKeys, this.ConfirmKeys, this.ForbiddenKeyBinds);
        }

    }
}
