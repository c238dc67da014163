/*
 * A disposable notification-area icon built on WinForms types. It holds visibility, text, a
 * context menu and an icon image, and click handlers are registered and unregistered through
 * explicit methods.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorneTor.Tray.Windows.Tray
{
    public interface ICDNotifyIcon : IDisposable
    {
        bool Visible { get; set; }

        string Text { get; set; }

        ContextMenuStrip ContextMenuStrip { get; set; }

        Icon Icon { get; set; }

        void RegisterOnClick(EventHandler callback);


        void UnregisterOnClick(EventHandler callback);
    }
}
