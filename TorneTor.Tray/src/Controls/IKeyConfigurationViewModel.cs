/*
 * Contract for capturing one hotkey: loaded with a start value, clear keys, confirm keys and
 * forbidden binds, and raising an event when a confirm key is pressed.
 */
using TorneTor.Service;
using System;
using Vanara.PInvoke;

namespace TorneTor.Tray.Controls
{
    public interface IKeyConfigurationViewModel
    {
        KeyBind HotKey { get; }

        event Action OnConfirmKeyPressed;

        void Load(KeyBind initialKeyValue, User32.VK[] clearKeys, User32.VK[] confirmKeys, KeyBind[] forbiddenKeyBinds);
    }
}
