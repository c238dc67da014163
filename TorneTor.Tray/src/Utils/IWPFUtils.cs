/*
 * WPF helpers: copy text to the clipboard, unfocus a control, and check whether the WebView
 * runtime is available.
 */
using System.Windows;

namespace TorneTor.Tray.Utils
{
    public interface IWPFUtils
    {
        void CopyTextToClipboard(string text);

        void UnFocusControl(IInputElement focusedControl);

        bool IsWebViewRuntimeAvailable();
    }
}
