/*
 * Reads, clears and writes Unicode text on the Windows clipboard through Win32 calls. Each method
 * opens the clipboard and closes it in a finally block, so the clipboard is released even after an
 * early return. A failed open is logged and yields null or no change. Text is exchanged as
 * CF_UNICODETEXT in a global memory block that must be locked while it is read or written.
 */
using System;
using System.Runtime.InteropServices;
using Vanara.PInvoke;

namespace TorneTor.Resource.Clipboard;

class ClipboardResource : IClipboardResource
{
    private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ClipboardResource));

    public string GetClipboardText()
    {
        if (!User32.OpenClipboard())
        {
            _logger.Warn($"Failed to open clipboard: {Win32Error.GetLastError()}");
            return null;
        }

        try
        {
            // Returns null without logging when the clipboard holds no text, for example only an
            // image.
            if (!User32.IsClipboardFormatAvailable((uint)CLIPFORMAT.CF_UNICODETEXT))
            {
                return null;
            }

            var clipboardContent = User32.GetClipboardData((uint)CLIPFORMAT.CF_UNICODETEXT);

            if (clipboardContent == 0)
            {
                _logger.Warn($"Failed to get clipboard data {Win32Error.GetLastError()}");
                return null;
            }

            // The handle is locked and the block read as a null-terminated UTF-16 string, which
            // matches CF_UNICODETEXT on Windows.
            var clipboardHandle = new Kernel32.HGLOBAL(clipboardContent);
            var lockedPointer = Kernel32.GlobalLock(clipboardHandle);

            if (lockedPointer == IntPtr.Zero)
            {
                _logger.Warn($"Failed to lock clipboard data {Win32Error.GetLastError()}");
                return null;
            }

            string clipboardText;
            try
            {
                clipboardText = Marshal.PtrToStringAuto(lockedPointer);
            }
            finally
            {
                // The clipboard keeps ownership of this handle, so it is only unlocked here, never
                // freed.
                Kernel32.GlobalUnlock(clipboardHandle);
            }

            if (string.IsNullOrEmpty(clipboardText))
            {
                return null;
            }

            // Whitespace-only text comes back as an empty string, while empty or missing text
            // returns null.
            return clipboardText.Trim();
        }
        finally
        {
            User32.CloseClipboard();
        }
    }

    public void ClearClipboard()
    {
        if (!User32.OpenClipboard())
        {
            _logger.Warn($"Failed to open clipboard: {Win32Error.GetLastError()}");
            return;
        }

        try
        {
            if (!User32.EmptyClipboard())
            {
                _logger.Warn($"Failed to empty clipboard: {Win32Error.GetLastError()}");
            }
        }
        finally
        {
            User32.CloseClipboard();
        }
    }

    public void SetClipboardText(string text)
    {
        if (!User32.OpenClipboard())
        {
            _logger.Warn($"Failed to open clipboard {Win32Error.GetLastError()}");
            return;
        }

        try
        {
            // Because the clipboard is cleared first, a failed allocation below leaves it empty
            // rather than unchanged.
            User32.EmptyClipboard();

            // This is two bytes per UTF-16 char plus a two-byte terminator, so "abc" needs 8
            // bytes, with the terminator written at offset 6.
            var buffersize = (uint)((text.Length + 1) * 2);

            // SetClipboardData requires movable memory, hence GMEM_MOVEABLE.
            var hglobal = Kernel32.GlobalAlloc(Kernel32.GMEM.GMEM_MOVEABLE, buffersize);

            if (hglobal == Kernel32.HGLOBAL.NULL)
            {
                return;
            }

            var globalPointer = Kernel32.GlobalLock(hglobal);

            if (globalPointer == IntPtr.Zero)
            {
                Kernel32.GlobalFree(hglobal);
                return;
            }

            try
            {
                Marshal.Copy(text.ToCharArray(), 0, globalPointer, text.Length);
                Marshal.WriteInt16(globalPointer, text.Length * 2, 0);

                // The block is unlocked before it is handed over. Once SetClipboardData succeeds
                // the system owns it, so it is not freed afterwards.
                Kernel32.GlobalUnlock(hglobal);

                User32.SetClipboardData((uint)CLIPFORMAT.CF_UNICODETEXT, hglobal.DangerousGetHandle());
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to set clipboard data", e);
                Kernel32.GlobalUnlock(hglobal);
                Kernel32.GlobalFree(hglobal);
                return;
            }
        }
        finally
        {
            User32.CloseClipboard();
        }
    }
}
