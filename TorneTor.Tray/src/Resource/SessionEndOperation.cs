/*
 * Wraps a hidden window whose native handle registers a shutdown block reason while the session is
 * ending. DelaySessionEnd sets the localized blocker message and, on failure, only logs the Win32
 * error. Dispose removes the reason again and closes the window if it is still visible.
 */
using TorneTor.Localization.Features.App;
using TorneTor.Tray.Windows;
using log4net;
using System;
using System.Windows;
using System.Windows.Interop;
using Vanara.PInvoke;

namespace TorneTor.Tray.Resource
{
    public class SessionEndOperation : ISessionEndOperation, IDisposable
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SessionEndOperation));

        private IntPtr NativeWindowHandle { get; }
        public Window HiddenSessionEndWindow { get; }

        public SessionEndOperation(Window hiddenSessionEndWindow)
        {
            // The handle is read once here, so the window must already have a native handle;
            // otherwise it stays IntPtr.Zero and Dispose skips the destroy call.
            NativeWindowHandle = new WindowInteropHelper(hiddenSessionEndWindow).Handle;
            HiddenSessionEndWindow = hiddenSessionEndWindow;
        }

        public void DelaySessionEnd()
        {
            if (!User32.ShutdownBlockReasonCreate(NativeWindowHandle, AppMessages.SessionEndBlockerMessage))
            {
                Win32Error errorCode = Win32Error.GetLastError();
                _logger.Debug($"Failed to customize OS session end message: {errorCode}");
            }
        }

        public void Dispose()
        {
            if (NativeWindowHandle != IntPtr.Zero)
            {
                User32.ShutdownBlockReasonDestroy(NativeWindowHandle);
            }

            if (HiddenSessionEndWindow != null && HiddenSessionEndWindow.IsVisible)
            {
                HiddenSessionEndWindow.Close();
            }
        }
    }
}
