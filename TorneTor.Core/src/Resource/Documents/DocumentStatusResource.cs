/*
 * Changes the lock-related status flags of a document and then refreshes its shell status. Each
 * method edits every registry row that shares the given entry's BackendId, not only the entry
 * itself. It then reloads those rows and asks the status service to refresh each one by Id,
 * passing its own method name as the source. The entry argument is read only for its BackendId and
 * is not modified.
 */
using System.Threading.Tasks;
using TorneTor.Service.Status;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using Ninject;
using System.Threading;

namespace TorneTor.Resource.Documents;

public sealed class DocumentStatusResource : IDocumentStatusResource
{
    private readonly IRegistryPersistence _registryPersistence;
    private readonly ISyncCustomShellStatusService _placeholderStatusService;

    [Inject]
    public DocumentStatusResource(IRegistryPersistence registryPersistence, ISyncCustomShellStatusService placeholderStatusService)
    {
        _registryPersistence = registryPersistence;
        _placeholderStatusService = placeholderStatusService;
    }

    public async Task SetDocumentStatusUnlockedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Clearing UploadChanges together with both lock flags also drops the UploadChanges flag
        // that SetDocumentStatusLockedOwnedAsync adds for an auto lock.
        await _registryPersistence.UpdateStatusByBackendIdAsync(entry.BackendId, statesToRemove: RegistryStatus.Locked | RegistryStatus.LockedOwner | RegistryStatus.UploadChanges, statesToAdd: RegistryStatus.NONE, cToken);
        // Rows are reloaded after the update so the refresh covers every row with this BackendId;
        // with no matching rows the loop does nothing.
        foreach (var changedEntry in await _registryPersistence.LoadByBackendIdAsync(entry.BackendId, cToken))
        {
            _placeholderStatusService.UpdateSyncStatusById(changedEntry.Id, source: nameof(SetDocumentStatusUnlockedAsync));
        }
    }

    public async Task SetDocumentStatusLockedOwnedAsync(RegistryEntry entry, bool autoLock, CancellationToken cToken)
    {
        var locks = RegistryStatus.Locked | RegistryStatus.LockedOwner;
        // Example: autoLock true gives Locked | LockedOwner | UploadChanges, while false gives
        // just Locked | LockedOwner. Nothing is removed, so other flags stay set.
        if (autoLock)
        {
            locks |= RegistryStatus.UploadChanges;
        }

        await _registryPersistence.UpdateStatusByBackendIdAsync(entry.BackendId, statesToRemove: RegistryStatus.NONE, statesToAdd: locks, cToken);

        foreach (var changedEntry in await _registryPersistence.LoadByBackendIdAsync(entry.BackendId, cToken))
        {
            _placeholderStatusService.UpdateSyncStatusById(changedEntry.Id, source: nameof(SetDocumentStatusLockedOwnedAsync));
        }
    }

    public async Task SetDocumentStatusLockedNotOwnedAsync(RegistryEntry entry, CancellationToken cToken)
    {
        // Adds only Locked; an owner flag already set is not cleared here.
        await _registryPersistence.UpdateStatusByBackendIdAsync(entry.BackendId, statesToRemove: RegistryStatus.NONE, statesToAdd: RegistryStatus.Locked, cToken);
        foreach (var changedEntry in await _registryPersistence.LoadByBackendIdAsync(entry.BackendId, cToken))
        {
            _placeholderStatusService.UpdateSyncStatusById(changedEntry.Id, source: nameof(SetDocumentStatusLockedNotOwnedAsync));
        }
    }
}
