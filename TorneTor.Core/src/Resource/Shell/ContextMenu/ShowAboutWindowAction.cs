/*
 * Opens the about window through the notification delegate when one is set. It reports success
 * whether or not a handler is registered.
 */
using TorneTor.Notification;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Opens the about window.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatShowAboutWindow)]
    class ShowAboutWindowAction : AContextMenuAction {

        public override Task<bool> ExecuteAsync(CancellationToken cToken) {
            Notifications.ShowAboutWindow?.Invoke();
            return Task.FromResult(true);
        }
    }
}
