/*
 * Context-menu action for a single conflicted registry entry that settles the conflict through
 * IKeepBothConflictResolver and maps its boolean result to OK or FAILED.
 */
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents.Conflict;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatConflictResolveBoth)]
    class ResolveBothAction : ASingleRegistryEntryContextMenuAction
    {
        private readonly IKeepBothConflictResolver _keepBothConflictResolver;

        public ResolveBothAction(IKeepBothConflictResolver keepBothConflictResolver)
        {
            _keepBothConflictResolver = keepBothConflictResolver;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Availability checks only IsConflict, so a conflicted entry that is not a document
            // fails here without calling the resolver.
            if (!entry.FileType.IsDocument())   
            {
                return ExecutionResult.FAILED;
            }

            var resolved = await _keepBothConflictResolver.ResolveAsync(entry, cToken);
            return resolved ? ExecutionResult.OK : ExecutionResult.FAILED;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // With the null-conditional and "is true", a null entry, or one whose IsConflict is
            // not true, reports unavailable instead of throwing.
            return Task.FromResult<bool>(entry?.IsConflict is true);
        }
    }
}
