/*
 * A disposable tray icon that can be shown in its default state or made non-interactable.
 */
using System;

namespace TorneTor.Tray.Windows.Tray
{
    public interface ITrayIcon : IDisposable
    {
        void ShowTrayIconWithDefaultIconState();

        void MakeNonInteractable();
    }
}
