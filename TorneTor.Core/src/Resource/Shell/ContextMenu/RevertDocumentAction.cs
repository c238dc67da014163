/*
 * Reverts one document to its backend state through the revert content resource, undoing local
 * changes. The action is offered for documents with a backend connection that have either an
 * unconfirmed change or an error status, except conflicts and created entries. Execution succeeds
 * exactly when RevertChangeAsync returns true.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Revert;
using TorneTor.Resource.Shell.ContextMenu;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Reloads document from backend. Undoes any local changes.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatRevert)]
    class RevertDocumentAction : ASingleRegistryEntryContextMenuAction {

        private readonly IDocumentRevertContentResource _documentRevertContent;
        private readonly TorneTor.Persistence.Registry.Resource.IRegistryEntryResource _registryEntryResource;

        public RevertDocumentAction(IDocumentRevertContentResource documentRevertContent, TorneTor.Persistence.Registry.Resource.IRegistryEntryResource registryEntryResource) {
            _documentRevertContent = documentRevertContent;
            _registryEntryResource = registryEntryResource;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken) {
            // Repeats the document check of the availability test; any other type returns FAILED
            // without calling the revert resource.
            if (!entry.FileType.IsDocument()) {
                return ExecutionResult.FAILED;
            }
            return await _documentRevertContent.RevertChangeAsync(entry, cToken, true)
                ? ExecutionResult.OK
                : ExecutionResult.FAILED;

        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken) {
            // The null check comes first, so the member accesses after it run only for a loaded
            // entry. For example, a document with an error status but no unconfirmed change still
            // qualifies, unless it is created or a conflict.
            return Task.FromResult(entry != null
                && entry.HasBackendConnection
                && entry.FileType.IsDocument()
                && (_registryEntryResource.IsUnconfirmedChange(entry) || entry.IsStatusError)
                //The following two checks are redundant (conflict already show up as unconfirmed change, deleted has error sync status), but significantly improve error messages.
                && !entry.IsConflict
                && !entry.IsCreated
            );
        }
    }
}
