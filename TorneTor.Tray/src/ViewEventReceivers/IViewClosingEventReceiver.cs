/*
 * Receives a view's closing event, whose CancelEventArgs can cancel the close.
 */
using System.ComponentModel;

namespace TorneTor.Tray.ViewEventReceivers
{
    public interface IViewClosingEventReceiver
    {
        void OnViewClosing(object sender, CancelEventArgs args);
    }
}
