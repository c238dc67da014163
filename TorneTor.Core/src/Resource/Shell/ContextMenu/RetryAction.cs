/*
 * Clears the error flags of each selected registry entry so that it can sync again. After a
 * successful persistence update, the status service refreshes that entry's sync status; a failed
 * update returns FAILED. Only entries with an error status that are neither conflicts nor
 * unconfirmed changes qualify.
 */
using TorneTor.Persistence.Registry;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Retries to sync a document that has a sync error.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatRetry)]
    class RetryAction : AMultiRegistryEntryContextMenuAction {

        private readonly IRegistryPersistence _registryPersistence;
        private readonly Service.Status.ISyncCustomShellStatusService _statusSyncService;
        private readonly TorneTor.Persistence.Registry.Resource.IRegistryEntryResource _registryEntryResource;

        public RetryAction(IRegistryPersistence registryPersistence, Service.Status.ISyncCustomShellStatusService statusSyncService, TorneTor.Persistence.Registry.Resource.IRegistryEntryResource registryEntryResource) {
            _registryPersistence = registryPersistence;
            _statusSyncService = statusSyncService;
            _registryEntryResource = registryEntryResource;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken) {
            //Remove all error flags
            entry.Status &= ~TorneTor.Model.Registry.RegistryStatus.ErrorMask;
            // The status is changed on the entry object before the update, so the cleared flags
            // are what gets persisted. The status refresh runs only when UpdateEntryAsync reports
            // success.
            if (await _registryPersistence.UpdateEntryAsync(entry, cToken)) {
                _statusSyncService.UpdateSyncStatusById(entry.Id, nameof(ExecuteAsync));
                return ExecutionResult.OK;
            }
            return ExecutionResult.FAILED;
        }

        /// <summary>
        /// Example: an entry with an error status, no conflict and no unconfirmed change qualifies;
        /// an unconfirmed change is rejected even if it has an error status.
        /// </summary>
        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken) {
            return Task.FromResult(!_registryEntryResource.IsUnconfirmedChange(entry)
                //The following two checks are redundant (conflicts have error status), but they improve error messages.
                && !entry.IsConflict && entry.IsStatusError
            );
        }
    }
}
