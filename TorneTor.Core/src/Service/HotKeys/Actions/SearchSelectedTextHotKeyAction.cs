using System.Threading;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Resource.Clipboard;
using TorneTor.Resource.VirtualKeyboard;
using Vanara.PInvoke;

namespace TorneTor.Service.HotKeys.Actions
{
    /// <summary>
    /// Searches for the text selected in the program in front. That program copies it (Ctrl+C) once
    /// the keys of the hot key are released; the clipboard gets its own text back afterwards.
    /// </summary>
    [HotKeyAction(ActionIDs.SEARCH_SELECTED_TEXT, "HotKeyAction_SearchSelectedText", User32.VK.VK_F, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_ALT)]
    internal class SearchSelectedTextHotKeyAction : HotKeyAsyncAction
    {
        private const int CLIPBOARD_POLL_INTERVAL_MS = 50;
        private const int CLIPBOARD_POLL_ATTEMPTS = 20;

        private readonly IClipboardResource _clipboardResource;
        private readonly IVirtualKeyboardResource _virtualKeyboardResource;

        public SearchSelectedTextHotKeyAction(IClipboardResource clipboardResource, IVirtualKeyboardResource virtualKeyboardResource)
        {
            _clipboardResource = clipboardResource;
            _virtualKeyboardResource = virtualKeyboardResource;
        }

        public override async Task ExecuteAsync(CancellationToken cToken)
        {
            string previousText = _clipboardResource.GetClipboardText();
            _clipboardResource.ClearClipboard();

            // Still held modifiers of the hot key would turn Ctrl+C into another chord.
            _virtualKeyboardResource.SimulateKeyUp(KeyBind);
            _virtualKeyboardResource.SimulateKeyPress(User32.VK.VK_C, User32.HotKeyModifiers.MOD_CONTROL);

            // The copy happens in the other program, some time after the keys were sent.
            string selectedText = null;
            for (int attempt = 0; attempt < CLIPBOARD_POLL_ATTEMPTS && string.IsNullOrEmpty(selectedText); attempt++)
            {
                await Task.Delay(CLIPBOARD_POLL_INTERVAL_MS, cToken);
                selectedText = _clipboardResource.GetClipboardText();
            }

            if (previousText != null)
            {
                _clipboardResource.SetClipboardText(previousText);
            }

            Notifications.ShowSearchWindow?.Invoke(null, selectedText);
        }
    }
}
