/*
 * Opens the settings window through the notification delegate when one is set. It reports success
 * whether or not a handler is registered.
 */
using TorneTor.Notification;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Opens settings window.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatOpenSettings)]
    class ShowSettingsWindowAction : AContextMenuAction {

        public override Task<bool> ExecuteAsync(CancellationToken cToken) {
            Notifications.ShowSettingsWindow?.Invoke();
            return Task.FromResult(true);
        }
    }
}
