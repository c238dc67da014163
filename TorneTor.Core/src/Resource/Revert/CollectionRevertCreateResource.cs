/*
 * Reverts a collection creation the backend rejected. It records the revert on the registry row,
 * refreshes the shell sync status for that entry and, when notifyUser is true, shows an error
 * toast. The three steps run in order, and the status refresh comes after the awaited database
 * write.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Service.Status;

namespace TorneTor.Resource.Revert;

public class CollectionRevertCreateResource : IRevertResource
{
    private readonly IDbExecutor _dbExecutor;
    private readonly ISyncCustomShellStatusService _shellStatusService;

    public CollectionRevertCreateResource(
        IDbExecutor dbExecutor,
        ISyncCustomShellStatusService shellStatusService)
    {
        _dbExecutor = dbExecutor;
        _shellStatusService = shellStatusService;
    }

    public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
    {
        // Removes nothing and adds CHANGE_REVERTED on the row addressed by entry.Id, as a single
        // write with no transaction.
        await _dbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token)
            => persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.CHANGE_REVERTED, token),
        cToken);
        _shellStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));

        if (notifyUser)
        {
            // The ?. makes this a no-op when no toast handler is registered.
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.CollectionCouldNotBeCreated, entry));
        }

    }
}
