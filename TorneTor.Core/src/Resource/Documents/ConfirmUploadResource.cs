/*
 * Guards a user's request to confirm the upload of a changed document, then records the
 * confirmation. ConfirmUploadAsync runs four checks in a fixed order: conflict, archiving, a lock
 * held by someone else, and the changed flag. The first check that fails logs a warning and
 * returns false, and all but the conflict check also show an error toast. Only when every check
 * passes does it persist SyncConfirmed and ask the shell status service to refresh the entry.
 */
using System.Threading.Tasks;
using TorneTor.Service.Status;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Users;
using log4net;
using Ninject;
using System.Threading;

namespace TorneTor.Resource.Documents;

public class ConfirmUploadResource : IConfirmUploadResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(ConfirmUploadResource));

    private readonly ISyncCustomShellStatusService _syncStatusResource;
    private readonly IRegistryPersistence _registryPersistence;
    private readonly ITenantSettingsResource _tenantSettingsResource;

    [Inject]
    public ConfirmUploadResource(
        ISyncCustomShellStatusService syncStatusResource,
        IRegistryPersistence registryPersistence,
        ITenantSettingsResource tenantSettingsResource)
    {
        _syncStatusResource = syncStatusResource;
        _registryPersistence = registryPersistence;
        _tenantSettingsResource = tenantSettingsResource;
    }

    public async Task<bool> ConfirmUploadAsync(RegistryEntry entry, CancellationToken cToken)
    {
        if (entry.IsConflict)
        {
            _logger.Warn($"Cannot confirm upload for document {entry.LogName} as it is in conflict.");
            return false;
        }

        if (await _tenantSettingsResource.UserCannotChangeEntryDueToArchivingAsync(entry, cToken))
        {
            _logger.Warn($"Cannot confirm upload for document {entry.LogName} because it is archived.");
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentConfirmUploadChangesErrorNotificationArchived, entry));
            return false;
        }

        if (_tenantSettingsResource.UserCannotChangeEntryDueToUnownedLock(entry))
        {
            _logger.Warn($"Cannot confirm upload for document {entry.LogName} because it is currently locked by another user.");
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentConfirmUploadChangesErrorNotificationLocked, entry));
            return false;
        }

        // Confirmation applies only to entries already flagged as changed, so an unchanged entry
        // fails here even if it is unlocked and not archived.
        if (!entry.IsChanged)
        {
            _logger.Warn($"Cannot confirm upload for document {entry.LogName} because it is not marked as changed.");
            Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentConfirmUploadChangesErrorNotChanged, entry));
            return false;
        }

        // The status write is awaited before the shell refresh is requested, and both calls use
        // entry.Id, so only this one row is touched; ErrorMask is passed as the other status
        // argument alongside SyncConfirmed.
        await _registryPersistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.ErrorMask, statesToAdd: RegistryStatus.SyncConfirmed, cToken);
        _syncStatusResource.UpdateSyncStatusById(entry.Id, source: nameof(ConfirmUploadAsync));
        _logger.Info("User confirmed upload for " + entry.LogName);
        return true;
    }
}
