/*
 * Event whose handler returns a window handle as an IntPtr.
 */
using System;

namespace TorneTor.Tray.ViewModelBehavior
{
    public interface IHwndInteractionBehavior
    {
        event Func<IntPtr> HarvestHwnd;
    }
}
