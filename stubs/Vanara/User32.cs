// Stand-in for Vanara.PInvoke.User32, which is not served: the members the project calls, with the
// Win32 values of winuser.h (virtual-key codes and modifiers are persisted in settings). It answers
// as a desktop with nothing to report: hot keys register, no message ever arrives (PeekMessage is
// false; MsgWaitForMultipleObjects waits on the given handles and otherwise times out), the
// clipboard opens but holds nothing and keeps nothing, there is no foreground window, every system
// metric is 0, and no key has a scan code or name (callers fall back to the enum names).
// SendInput takes every event (returns the count given); nothing receives them.

using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke;

public static partial class User32
{
    private const uint WAIT_TIMEOUT = 0x00000102;
    private const uint WAIT_FAILED = 0xFFFFFFFF;
    private const uint INFINITE = 0xFFFFFFFF;

    /// <summary>Virtual-key codes (VK_*).</summary>
    public enum VK : ushort
    {
        VK_TAB = 0x09,
        VK_RETURN = 0x0D,
        VK_SHIFT = 0x10,
        VK_CONTROL = 0x11,
        VK_MENU = 0x12,
        VK_ESCAPE = 0x1B,
        VK_SPACE = 0x20,
        VK_PRIOR = 0x21,
        VK_NEXT = 0x22,
        VK_END = 0x23,
        VK_HOME = 0x24,
        VK_LEFT = 0x25,
        VK_UP = 0x26,
        VK_RIGHT = 0x27,
        VK_DOWN = 0x28,
        VK_INSERT = 0x2D,
        VK_DELETE = 0x2E,
        VK_A = 0x41,
        VK_B = 0x42,
        VK_C = 0x43,
        VK_F = 0x46,
        VK_H = 0x48,
        VK_I = 0x49,
        VK_L = 0x4C,
        VK_N = 0x4E,
        VK_O = 0x4F,
        VK_P = 0x50,
        VK_R = 0x52,
        VK_S = 0x53,
        VK_T = 0x54,
        VK_U = 0x55,
        VK_V = 0x56,
        VK_W = 0x57,
        VK_X = 0x58,
        VK_Y = 0x59,
        VK_Z = 0x5A,
        VK_LWIN = 0x5B,
        VK_F4 = 0x73,
        VK_F5 = 0x74,
    }

    /// <summary>Modifiers of RegisterHotKey (MOD_*).</summary>
    [Flags]
    public enum HotKeyModifiers : uint
    {
        MOD_ALT = 0x1,
        MOD_CONTROL = 0x2,
        MOD_SHIFT = 0x4,
        MOD_WIN = 0x8,
    }

    public enum WindowMessage : uint
    {
        WM_NULL = 0x0000,
        WM_HOTKEY = 0x0312,
    }

    /// <summary>PeekMessage options (PM_*); the high word may carry QS_* filters.</summary>
    [Flags]
    public enum PM : uint
    {
        PM_REMOVE = 0x0001,
    }

    /// <summary>Queue status flags (QS_*).</summary>
    [Flags]
    public enum QS : uint
    {
        QS_HOTKEY = 0x0080,
        /// <summary>QS_INPUT | QS_POSTMESSAGE | QS_TIMER | QS_PAINT | QS_HOTKEY | QS_SENDMESSAGE, as for Windows 8 and later.</summary>
        QS_ALLINPUT = 0x1CFF,
    }

    public enum MAPVK : uint
    {
        MAPVK_VK_TO_VSC = 0,
    }

    public enum SystemMetric
    {
        SM_REMOTESESSION = 0x1000,
    }

    /// <summary>Type of an INPUT (INPUT_*).</summary>
    public enum INPUTTYPE : uint
    {
        INPUT_MOUSE = 0,
        INPUT_KEYBOARD = 1,
        INPUT_HARDWARE = 2,
    }

    /// <summary>Flags of a KEYBDINPUT (KEYEVENTF_*).</summary>
    [Flags]
    public enum KEYEVENTF : uint
    {
        KEYEVENTF_EXTENDEDKEY = 0x0001,
        KEYEVENTF_KEYUP = 0x0002,
        KEYEVENTF_UNICODE = 0x0004,
        KEYEVENTF_SCANCODE = 0x0008,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public KEYEVENTF dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>An input event; only the keyboard member of the union is declared.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public INPUTTYPE type;
        public KEYBDINPUT ki;
    }

    /// <summary>Every event is taken: returns the number of events given.</summary>
    public static uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize) => nInputs;

    public static bool RegisterHotKey(HWND hWnd, int id, HotKeyModifiers fsModifiers, uint vk) => true;

    public static bool UnregisterHotKey(HWND hWnd, int id) => true;

    /// <summary>No message is ever queued.</summary>
    public static bool PeekMessage(out MSG lpMsg, HWND hWnd, WindowMessage wMsgFilterMin, WindowMessage wMsgFilterMax, PM wRemoveMsg)
    {
        lpMsg = default;
        return false;
    }

    /// <summary>
    /// Waits until one of the handles is signalled (returns its index) or the timeout passes
    /// (WAIT_TIMEOUT); no input ever arrives, so the "message available" result never occurs.
    /// </summary>
    public static uint MsgWaitForMultipleObjects(int nCount, HANDLE[] pHandles, bool fWaitAll, uint dwMilliseconds, QS dwWakeMask)
    {
        var timeout = dwMilliseconds == INFINITE ? Timeout.Infinite : (int)Math.Min(dwMilliseconds, int.MaxValue);
        var count = Math.Min(Math.Max(nCount, 0), pHandles?.Length ?? 0);
        if (count == 0)
        {
            if (timeout == Timeout.Infinite)
            {
                return WAIT_FAILED;
            }
            Thread.Sleep(timeout);
            return WAIT_TIMEOUT;
        }

        var handles = new WaitHandle[count];
        try
        {
            for (var i = 0; i < count; i++)
            {
                handles[i] = new BorrowedWaitHandle(pHandles![i].DangerousGetHandle());
            }
            if (fWaitAll)
            {
                return WaitHandle.WaitAll(handles, timeout) ? 0u : WAIT_TIMEOUT;
            }
            var index = WaitHandle.WaitAny(handles, timeout);
            return index == WaitHandle.WaitTimeout ? WAIT_TIMEOUT : (uint)index;
        }
        catch (Exception)
        {
            // Handles that cannot be waited on here: behave as a plain timeout, so a wait loop
            // keeps its pace instead of spinning.
            if (timeout == Timeout.Infinite)
            {
                return WAIT_FAILED;
            }
            Thread.Sleep(timeout);
            return WAIT_TIMEOUT;
        }
        finally
        {
            foreach (var handle in handles)
            {
                handle?.Dispose();
            }
        }
    }

    public static bool OpenClipboard() => true;

    public static bool CloseClipboard() => true;

    public static bool EmptyClipboard() => true;

    public static bool IsClipboardFormatAvailable(uint format) => false;

    public static IntPtr GetClipboardData(uint uFormat) => IntPtr.Zero;

    /// <summary>The clipboard keeps nothing: zero, the data stays the caller's.</summary>
    public static IntPtr SetClipboardData(uint uFormat, IntPtr hMem) => IntPtr.Zero;

    public static uint MapVirtualKey(uint uCode, MAPVK uMapType) => 0;

    public static int GetKeyNameText(int lParam, StringBuilder lpString, int cchSize) => 0;

    public static HWND GetForegroundWindow() => HWND.NULL;

    public static int GetSystemMetrics(SystemMetric nIndex) => 0;

    public static bool DestroyIcon(HICON hIcon) => true;

    public static bool ShutdownBlockReasonCreate(IntPtr hWnd, string pwszReason) => true;

    public static bool ShutdownBlockReasonDestroy(IntPtr hWnd) => true;

    /// <summary>A wait handle over a handle value the caller owns; disposing it leaves the handle open.</summary>
    private sealed class BorrowedWaitHandle : WaitHandle
    {
        public BorrowedWaitHandle(IntPtr handle)
        {
            SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: false);
        }
    }
}
