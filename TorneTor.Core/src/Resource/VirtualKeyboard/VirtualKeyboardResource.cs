/*
 * Builds arrays of keyboard INPUT records and injects each array with one SendInput call.
 * SimulateKeyPress wraps a full press and release of the key in the matching modifier presses. The
 * SimulateKeyDown and SimulateKeyUp variants send only one half, so keys pressed with
 * SimulateKeyDown stay down until a SimulateKeyUp overload releases them. Each method returns
 * false when fewer events were inserted than were built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TorneTor.Service;
using Vanara.PInvoke;
using log4net;

namespace TorneTor.Resource.VirtualKeyboard;

/// <summary>
/// Sends synthetic key events through SendInput: modifiers go down before the key and come up
/// after it.
/// </summary>
public class VirtualKeyboardResource : IVirtualKeyboardResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(VirtualKeyboardResource));

    /// <summary>
    /// Modifiers are pressed in this fixed order: Ctrl, Shift, Alt, then the left Windows key;
    /// releases walk the order backwards. Only these four flags map to keys, and any other bits in
    /// a modifier value add no key.
    /// </summary>
    private static readonly (User32.HotKeyModifiers Modifier, User32.VK Key)[] ModifierKeys =
    {
        (User32.HotKeyModifiers.MOD_CONTROL, User32.VK.VK_CONTROL),
        (User32.HotKeyModifiers.MOD_SHIFT, User32.VK.VK_SHIFT),
        (User32.HotKeyModifiers.MOD_ALT, User32.VK.VK_MENU),
        (User32.HotKeyModifiers.MOD_WIN, User32.VK.VK_LWIN),
    };

    public bool SimulateKeyPress(User32.VK virtualKey, User32.HotKeyModifiers modifier = 0)
    {
        User32.VK[] modifierKeys = GetModifierKeys(modifier);
        List<User32.INPUT> inputs = new List<User32.INPUT>();
        inputs.AddRange(modifierKeys.Select(key => CreateKeyInput(key, false)));
        inputs.Add(CreateKeyInput(virtualKey, false));
        inputs.Add(CreateKeyInput(virtualKey, true));
        // For example, Ctrl+Shift+S yields Ctrl down, Shift down, S down, S up, Shift up, Ctrl up,
        // which is six events.
        inputs.AddRange(modifierKeys.Reverse().Select(key => CreateKeyInput(key, true)));
        return Send(inputs.ToArray());
    }

    public bool SimulateKeyDown(User32.VK[] virtualKeys)
    {
        return Send(virtualKeys.Select(key => CreateKeyInput(key, false)).ToArray());
    }

    public bool SimulateKeyUp(KeyBind keyBind)
    {
        return SimulateKeyUp(keyBind.Key, keyBind.Modifiers);
    }

    public bool SimulateKeyUp(User32.VK virtualKey, User32.HotKeyModifiers modifier = 0)
    {
        List<User32.INPUT> inputs = new List<User32.INPUT> { CreateKeyInput(virtualKey, true) };
        // The main key is released first, then the modifiers in reverse press order, which mirrors
        // the tail of SimulateKeyPress.
        inputs.AddRange(GetModifierKeys(modifier).Reverse().Select(key => CreateKeyInput(key, true)));
        return Send(inputs.ToArray());
    }

    public bool SimulateKeyUp(User32.VK[] virtualKeys)
    {
        return Send(virtualKeys.Select(key => CreateKeyInput(key, true)).ToArray());
    }

    private static User32.VK[] GetModifierKeys(User32.HotKeyModifiers modifier)
    {
        // Each entry is tested with HasFlag, so MOD_CONTROL | MOD_ALT gives [VK_CONTROL, VK_MENU]
        // and a zero modifier gives an empty array.
        return ModifierKeys.Where(m => modifier.HasFlag(m.Modifier)).Select(m => m.Key).ToArray();
    }

    private static User32.INPUT CreateKeyInput(User32.VK virtualKey, bool keyUp)
    {
        // Only the virtual key is set; the scan code, time and extra info stay zero, and a key
        // press carries no flags.
        return new User32.INPUT
        {
            type = User32.INPUTTYPE.INPUT_KEYBOARD,
            ki = new User32.KEYBDINPUT
            {
                wVk = (ushort)virtualKey,
                dwFlags = keyUp ? User32.KEYEVENTF.KEYEVENTF_KEYUP : 0,
            },
        };
    }

    /// <summary>
    /// SendInput returns the number of events it inserted; fewer than given means input was
    /// blocked.
    /// </summary>
    private static bool Send(User32.INPUT[] inputs)
    {
        uint sent = User32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<User32.INPUT>());
        // The check counts events, not bytes. An empty array sends 0 of 0 events and so counts as
        // success.
        if (sent != inputs.Length)
        {
            _logger.Warn($"Only {sent} of {inputs.Length} key events were simulated. Error: {Marshal.GetLastWin32Error()}");
            return false;
        }
        return true;
    }
}
