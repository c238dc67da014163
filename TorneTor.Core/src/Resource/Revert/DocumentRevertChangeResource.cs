/*
 * Reverts a rejected document change by adding CHANGE_REVERTED to the registry row and refreshing
 * the shell sync status for the entry. When notifyUser is true it also shows an error toast. The
 * error code is not used, and no file content is touched here.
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

public class DocumentRevertChangeResource : IRevertResource
{
    private readonly IDbExecutor _dbExecutor;
    private readonly ISyncCustomShellStatusService _shellStatusService;

    public DocumentRevertChangeResource(
        IDbExecutor dbExecutor,
        ISyncCustomShellStatusService shellStatusService)
    {
        _dbExecutor = dbExecutor;
        _shellStatusService = shellStatusService;
    }

    public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
    {
        // A single write outside a transaction that removes nothing and adds CHANGE_REVERTED for
        // entry.Id.
        await _dbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token)
            => persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.CHANGE_REVERTED, token),
        cToken);
        _shellStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));

        if (notifyUser)
        {
            // No toast appears if no handler is registered.
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentCouldNotBeChanged, entry));
        }
    }
}
