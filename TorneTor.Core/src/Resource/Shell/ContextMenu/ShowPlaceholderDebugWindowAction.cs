/*
 * A context menu action for one selected entry: it is offered whenever an entry is given, and
 * running it raises the placeholder debug window notification with the entry's full path.
 */
using TorneTor.Utils;
using TorneTor.Notification;
using TorneTor.Utils.Entry;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Opens the placeholder debug window for the selected file or folder.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatDebugPlaceholder)]
    class ShowPlaceholderDebugWindowAction : ASingleEntryContextMenuAction {

        protected override Task<ExecutionResult> ExecuteAsync(IEntryWrapper entry, CancellationToken cToken) {
            // With no handler attached, the ?. skips the call and the action still reports OK.
            Notifications.ShowPlaceholderDebugWindow?.Invoke(DataPathUtils.GetFullPath(entry.FilePath));
            return Task.FromResult(ExecutionResult.OK);
        }

        protected override Task<bool> TestAvailableForPayloadAsync(IEntryWrapper payload, CancellationToken cToken) {
            return Task.FromResult(payload != null);
        }
    }
}
