/*
 * Context-menu action for a single conflicted registry entry that settles the conflict through
 * ILocalConflictResolver; a true result gives OK and false gives FAILED.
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
    [ContextMenuAction(ContextMenuActionType.CmatConflictResolveLocal)]
    class ResolveLocalAction : ASingleRegistryEntryContextMenuAction
    {
        private readonly ILocalConflictResolver _localConflictResolver;

        public ResolveLocalAction(ILocalConflictResolver localConflictResolver)
        {
            _localConflictResolver = localConflictResolver;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Availability tests only IsConflict, so conflicted non-document entries are turned
            // away here before the resolver runs.
            if (!entry.FileType.IsDocument())
            {
                return ExecutionResult.FAILED;
            }

            var resolved = await _localConflictResolver.ResolveAsync(entry, cToken);
            return resolved ? ExecutionResult.OK : ExecutionResult.FAILED;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // The "is true" pattern turns a null entry into unavailable rather than an exception.
            return Task.FromResult<bool>(entry?.IsConflict is true);
        }
    }
}
