/*
 * Opens the external link creator for one registry entry and returns OK once the awaited creator
 * completes. The action is offered for any non-null entry with a backend connection, except
 * comments.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Model.Registry;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Opens the external link window.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatExternalLink)]
    class ShowExternalLinkWindowAction : ASingleRegistryEntryContextMenuAction {
        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken) {
            await Notifications.ShowExternalLinkCreator?.Invoke(entry, cToken);
            return ExecutionResult.OK;
        }

        /// <summary>
        /// Each rejecting condition returns early. For example, a comment entry that is connected
        /// to the backend still fails the type check.
        /// </summary>
        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken) {
            if(entry == null) {
                return Task.FromResult(false);
            }
            if(!entry.HasBackendConnection) {
                return Task.FromResult(false);
            }
            if(entry.FileType == RegistryType.COMMENT) {
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

    }
}
