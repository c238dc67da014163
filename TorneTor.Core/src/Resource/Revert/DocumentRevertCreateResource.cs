/*
 * Reverts a document creation the backend rejected by adding CHANGE_REVERTED to the registry row
 * and refreshing the shell sync status for the entry. When notifyUser is true it also shows an
 * error toast. It makes no file-system change and does not look at the error code.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Service.Status;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Revert;

public class DocumentRevertCreateResource : IRevertResource
{
    private readonly IDbExecutor _dbExecutor;
    private readonly ISyncCustomShellStatusService _shellStatusService;

    public DocumentRevertCreateResource(
        IDbExecutor dbExecutor,
        ISyncCustomShellStatusService shellStatusService)
    {
        _dbExecutor = dbExecutor;
        _shellStatusService = shellStatusService;
    }

    public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
    {
        // One write outside a transaction that removes nothing from the status.
        await _dbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token)
            => persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.CHANGE_REVERTED, token),
        cToken);
        _shellStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));

        if (notifyUser)
        {
            // The toast is skipped when notifyUser is false or when no handler is registered.
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentCouldNotBeCreated, entry));
        }
    }
}
