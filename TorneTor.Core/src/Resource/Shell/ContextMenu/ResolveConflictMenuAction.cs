/*
 * Context-menu entry for conflicted registry entries that does no work of its own. ExecuteAsync
 * returns OK with no side effects, so only its availability check shapes the menu.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents.Conflict;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatConflictMenu)]
    class ResolveConflictMenuAction : ASingleRegistryEntryContextMenuAction
    {
        protected override Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            return Task.FromResult<ExecutionResult>(ExecutionResult.OK);
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // A null entry, or one not in conflict, reports unavailable.
            return Task.FromResult<bool>(entry?.IsConflict is true);
        }
    }
}
