/*
 * Undoes a local collection deletion. It restores the registry row, recreates the directory
 * placeholder as in sync, pins it when its parent is pinned, refreshes the shell status and can
 * show an error toast. All database changes run in one transaction that completes before any
 * file-system work, so the placeholder is only recreated after the registry update has gone
 * through.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Service.Status;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Resource.Revert;

public class CollectionRevertDeleteResource : IRevertResource
{
    /// <summary>
    /// DELETED is the flag cleared both on the in-memory entry and in the database, which keeps the
    /// two in step.
    /// </summary>
    private const RegistryStatus STATUS_TO_REMOVE_ON_REVERT = RegistryStatus.DELETED;
    private readonly IDbExecutor _dbExecutor;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly IDirectoryPinResource _directoryPinResource;
    private readonly IRegistryPersistenceResource _registryPersistenceResource;
    private readonly ISyncCustomShellStatusService _shellStatusService;

    public CollectionRevertDeleteResource(
        IDbExecutor dbExecutor,
        IPlaceholderResource placeholderResource,
        IDirectoryPinResource directoryPinResource,
        IRegistryPersistenceResource registryPersistenceResource,
        ISyncCustomShellStatusService shellStatusService)
    {
        _dbExecutor = dbExecutor;
        _placeholderResource = placeholderResource;
        _directoryPinResource = directoryPinResource;
        _registryPersistenceResource = registryPersistenceResource;
        _shellStatusService = shellStatusService;
    }

    public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
    {
        // ERROR_CF_NOT_IN_SYNC maps to ENTITY_NOT_FOUND, and any other code, including null, maps
        // to NONE.
        var statusToAdd = errorCode == ErrorCodes.ERROR_CF_NOT_IN_SYNC ? RegistryStatus.ENTITY_NOT_FOUND : RegistryStatus.NONE;

        await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
        {
            // Changing the entry mirrors the database write below, so UpdateWithUniqueNameAsync
            // and the later placeholder creation both see the reverted flags. Example: with
            // ERROR_CF_NOT_IN_SYNC and a status that holds DELETED, the result holds
            // ENTITY_NOT_FOUND and CHANGE_REVERTED but not DELETED.
            entry.Status = (entry.Status | statusToAdd | RegistryStatus.CHANGE_REVERTED) & ~STATUS_TO_REMOVE_ON_REVERT;

            await persistence.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.DELETED, RegistryChangeType.NONE, token);
            await persistence.UpdateStatusByIdAsync(entry.Id, STATUS_TO_REMOVE_ON_REVERT, statusToAdd | RegistryStatus.CHANGE_REVERTED, token);
            await _registryPersistenceResource.UpdateWithUniqueNameAsync(persistence, entry, token);
        }, cToken);

        // Runs after the transaction has completed, on the entry as it stands after
        // UpdateWithUniqueNameAsync. The pin check below then works on that same entry.
        _placeholderResource.CreatePlaceholderForEntry(entry, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
        await _directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(entry, cToken);

        _shellStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));

        if (notifyUser)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.CollectionCouldNotBeDeleted, entry));
        }
    }
}
