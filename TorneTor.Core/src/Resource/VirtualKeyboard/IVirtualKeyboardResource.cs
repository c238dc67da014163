using TorneTor.Service;
using Vanara.PInvoke;

namespace TorneTor.Resource.VirtualKeyboard;

/// <summary>
/// Sends synthetic key events. The modifier defaults to no modifier at all.
/// </summary>
public interface IVirtualKeyboardResource
{
    bool SimulateKeyPress(User32.VK virtualKey, User32.HotKeyModifiers modifier = 0);

    /// <summary>
    /// Simulates a keyboard key down event.
    /// </summary>
    /// <param name="virtualKeys">A list of virtual keys to simulate.</param>
    /// <returns><c>true</c> if the key down event was simulated successfully, otherwise <c>false</c>.</returns>
    bool SimulateKeyDown(User32.VK[] virtualKeys);

    /// <summary>
    /// Releases the keys of a key bind, for example after a hotkey has fired.
    /// </summary>
    bool SimulateKeyUp(KeyBind keyBind);

    bool SimulateKeyUp(User32.VK virtualKey, User32.HotKeyModifiers modifier = 0);

    bool SimulateKeyUp(User32.VK[] virtualKeys);
}
