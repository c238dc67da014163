/*
 * Receives notice that a view was deactivated, with its event arguments.
 */
using System;

namespace TorneTor.Tray.ViewEventReceivers
{
    public interface IViewDeactivatedEventReceiver
    {
        void OnViewDeactivated(EventArgs args);
    }
}
