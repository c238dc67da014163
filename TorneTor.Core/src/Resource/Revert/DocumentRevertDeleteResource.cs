/*
 * Restores documents whose local deletion has to be undone. RevertChangeAsync first checks whether
 * a file now exists for the entry; if one does, it marks the row deleted and stops. Otherwise it
 * rewrites the registry and recreates an in-sync placeholder in one transaction, then notifies the
 * user, applies the pin and records UPDATED. RecreateEntryAsync does the same recreation without
 * error-code handling or a toast, and only after confirming the document still exists in the
 * backend; if it does not, the registry row is dropped instead.
 */
using log4net;
using System.Threading;
using System.Threading.Tasks;
using static Vanara.PInvoke.CldApi;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Service.Status;

namespace TorneTor.Resource.Revert;

public class DocumentRevertDeleteResource : IDocumentRevertDeleteResource
{
    private readonly IFilePinResource _filePinResource;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IRegistryPersistenceResource _registryPersistenceResource;
    private readonly IDbExecutor _dbExecutor;
    private readonly ISyncCustomShellStatusService _customShellStatusService;
    private readonly IDocumentRestClient _documentRestClient;

    private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentRevertDeleteResource));

    public DocumentRevertDeleteResource(
        IFilePinResource filePinResource, 
        IPlaceholderResource placeholderResource, 
        IRegistryPersistenceResource registryPersistenceResource, 
        IDbExecutor dbExecutor,
        ISyncCustomShellStatusService customShellStatusService,
        IDocumentRestClient documentRestClient)
    {
        _filePinResource = filePinResource;
        _placeholderResource = placeholderResource;
        _registryPersistenceResource = registryPersistenceResource;
        _dbExecutor = dbExecutor;
        _customShellStatusService = customShellStatusService;
        _documentRestClient = documentRestClient;
    }

    public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
    {
        // A file now present for the entry takes precedence. On this path no placeholder is
        // created, no toast is shown and the shell status is not refreshed.
        if (entry.ExistsInFileSystem)
        {
            _logger.Warn($"Attempt to revert document deletion for {entry.LogName} but a new file was created in the meantime. Cannot revert document.");

            // Set deleted state, as this is no longer part of the user's scope
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
            {
                await persistence.UpdateStatusByIdAsync(entry.Id, statesToRemove: RegistryStatus.NONE, statesToAdd: RegistryStatus.DELETED, token);
                // Passes DELETED and CHANGED as the change-type arguments in the same transaction
                // as the DELETED status, so both writes land together or not at all.
                await persistence.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.DELETED, RegistryChangeType.CHANGED, token);
            }, cToken);
            return;
        }

        // The error code is added to the log message only when one was given.
        _logger.Warn($"Reverting document deletion on {entry.LogName}" + (errorCode.HasValue ? $" (errorCode: {errorCode})" : ""));
        await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token)
            =>
        {
            // Clears Synced and DELETED in memory before creating the placeholder, so it is
            // created from the restored state.
            entry.Status &= ~(RegistryStatus.Synced | RegistryStatus.DELETED);
            // Placeholder creation runs inside the transactional callback but is a file-system
            // step. A later failure in this transaction therefore rolls back the database writes,
            // not the placeholder.
            _placeholderResource.CreatePlaceholderForEntry(entry, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
            // The remove mask is the complement of CHANGE_REVERTED | SERVER_CHANGED, so every
            // other status flag is listed for removal and no flag is added.
            await registryPersistence.UpdateStatusByIdAsync(entry.Id, ~(RegistryStatus.CHANGE_REVERTED | RegistryStatus.SERVER_CHANGED), RegistryStatus.NONE, token);
            // Keyed by EntityId rather than Id, so this write reaches every registry row that
            // shares the entity.
            await registryPersistence.UpdateChangeTypeByEntityIdAsync(entry.EntityId, RegistryChangeType.DELETED, RegistryChangeType.NONE, token);
            // Only these two codes clear an extra flag, again on all rows of the entity:
            // ERROR_CF_NOT_IN_SYNC clears ENTITY_NOT_FOUND and ERROR_CLOUD_FILE_INVALID_REQUEST
            // clears EXISTING_UPLOAD_CONFLICT. A null or any other code clears nothing.
            if (errorCode == ErrorCodes.ERROR_CF_NOT_IN_SYNC)
            {
                await registryPersistence.UpdateStatusAsync(entry.EntityId,
                    statesToRemove: RegistryStatus.ENTITY_NOT_FOUND,
                    statesToAdd: RegistryStatus.NONE,
                    token);
            }
            else if (errorCode == ErrorCodes.ERROR_CLOUD_FILE_INVALID_REQUEST)
            {
                await registryPersistence.UpdateStatusAsync(entry.EntityId,
                    statesToRemove: RegistryStatus.EXISTING_UPLOAD_CONFLICT,
                    statesToAdd: RegistryStatus.NONE,
                    token);
            }
            await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, entry, token);
        }, cToken);

        // The toast is shown after the transaction completes but before pinning, so it still
        // appears if pinning later throws.
        if (notifyUser)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentCouldNotBeDeleted, entry));
        }

        await _filePinResource.CheckParentPinnedAndPinAsync(entry, cToken);
        // UPDATED is set in a separate write after pinning, outside the revert transaction.
        await _dbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token)
            => persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.UPDATED, token),
        cToken);
        _customShellStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));
    }

    public async Task RecreateEntryAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // A document missing from the backend cannot be restored, so its registry row is deleted
        // and nothing is created locally.
        if (!await _documentRestClient.DocumentExistsAsync(entry.UserId, entry.BackendId, cToken))
        {
            _logger.Warn($"{entry.LogName} does not exist in backend. Not recreating document. Deleting registry entry.");
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) => p.DeleteByIdAsync(entry.Id, token), cToken);
            return;
        }

        await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token)
            =>
        {
            entry.Status &= ~(RegistryStatus.Synced | RegistryStatus.DELETED);
            _placeholderResource.CreatePlaceholderForEntry(entry, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
            // Unlike the revert path, this write adds EXISTS_IN_FILE_SYSTEM. It does so in the
            // same call that lists every flag except CHANGE_REVERTED and SERVER_CHANGED for
            // removal.
            await registryPersistence.UpdateStatusByIdAsync(entry.Id, ~(RegistryStatus.CHANGE_REVERTED | RegistryStatus.SERVER_CHANGED), RegistryStatus.EXISTS_IN_FILE_SYSTEM, token);
            // Passes ALL where the revert path passes DELETED, and applies to every row that
            // shares EntityId.
            await registryPersistence.UpdateChangeTypeByEntityIdAsync(entry.EntityId, RegistryChangeType.ALL, RegistryChangeType.NONE, token);
            await _registryPersistenceResource.UpdateWithUniqueNameAsync(registryPersistence, entry, token);
        }, cToken);

        await _filePinResource.CheckParentPinnedAndPinAsync(entry, cToken);

        // This path shows no toast; the only outward effect is the refreshed shell status.
        _customShellStatusService.UpdateSyncStatusById(entry.Id, nameof(RecreateEntryAsync));
    }
}
