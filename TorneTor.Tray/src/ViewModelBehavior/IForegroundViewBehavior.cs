/*
 * Event requesting that the window be brought to the foreground.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IForegroundViewBehavior
    {
        event Action RequestForegroundWindow;
    }
}
