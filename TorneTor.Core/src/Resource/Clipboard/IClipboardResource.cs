/*
 * Declares reading, setting and clearing plain clipboard text.
 */
using System.Windows;

namespace TorneTor.Resource.Clipboard;

public interface IClipboardResource
{
    string GetClipboardText();
    
    void ClearClipboard();

    void SetClipboardText(string text);
}
