/*
 * Resolves a conflict in favour of the local version. ResolveAsync runs the checks, asks the user
 * to confirm and deletes the conflict files. It then updates change type and status in one
 * transactional call, refreshes the shell status and shows an info toast. An exception at any step
 * is logged and reported with an error toast, and the method returns false.
 */
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Resource.Users;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using log4net;
using Ninject;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Documents.Conflict
{
    public class LocalConflictResolver : ILocalConflictResolver
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(LocalConflictResolver));
        
        private readonly IDbExecutor _dbExecutor;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatus;
        private readonly ITenantSettingsResource _tenantSettingsResource;
        private readonly IFileUtils _fileUtils;
        private readonly IFileSystemLockResource _fileSystemLockResource;

        [Inject]
        public LocalConflictResolver(
            IDbExecutor dbExecutor,
            ISyncCustomShellStatusService syncCustomShellStatus,
            ITenantSettingsResource tenantSettingsResource,
            IFileUtils fileUtils,
            IFileSystemLockResource fileSystemLockResource)
        {
            _dbExecutor = dbExecutor;
            _syncCustomShellStatus = syncCustomShellStatus;
            _tenantSettingsResource = tenantSettingsResource;
            _fileUtils = fileUtils;
            _fileSystemLockResource = fileSystemLockResource;
        }

        public async Task<bool> ResolveAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));

            try
            {
                // Validation comes before the dialog, so the user is not asked about a conflict
                // that cannot be resolved anyway.
                if (!await ValidateCanResolveAsync(entry, cToken))
                {
                    return false;
                }

                if (!UserConfirmsConflictResolve(entry))
                {
                    return false;
                }

                // Runs only once validation and confirmation have both passed, and before the
                // database update.
                _fileUtils.DeleteConflictFiles(entry);

                await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (p, token) =>
                {
                    // The change-type update gets CHANGED as its second argument. The status
                    // update gets Download | ErrorMask first and Upload | ResolvedConflict second;
                    // ConflictCreator passes Download | Conflict in that second position.
                    await p.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.NONE, RegistryChangeType.CHANGED, token);
                    await p.UpdateStatusByIdAsync(entry.Id, RegistryStatus.Download | RegistryStatus.ErrorMask, RegistryStatus.Upload | RegistryStatus.ResolvedConflict, token);
                    return;
                }, cToken);

                // Runs after the transaction has been awaited, so the shell reads the resolved
                // state.
                _syncCustomShellStatus.UpdateSyncStatusById(entry.Id, "ResolveAsync");

                Notifications.ShowToast?.Invoke(ToastSettings.EntryInfo(
                        Messages.DocumentResolveConflictWithLocalNotification,
                        entry,
                        Messages.ConfirmResolveConflict
                ));
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to resolve conflict with local on {entry.LogName}.", e);
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.DocumentResolveConflictWithLocalErrorNotification,
                        entry
                ));
                return false;
            }
        }

        /// <summary>
        /// Runs three checks in order and stops at the first that fails: the archiving rule from
        /// the tenant settings, then an unowned lock, then a locked file in the conflict directory,
        /// which the delete step has to remove. Each failing check shows its own error toast, but
        /// only the last one is logged.
        /// </summary>
        private async Task<bool> ValidateCanResolveAsync(RegistryEntry entry, CancellationToken cToken)
        {
            if (await _tenantSettingsResource.UserCannotChangeEntryDueToArchivingAsync(entry, cToken))
            {
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.DocumentResolveConflictWithLocalErrorNotificationArchived,
                        entry
                ));
                return false;
            }

            if (_tenantSettingsResource.UserCannotChangeEntryDueToUnownedLock(entry))
            {
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.DocumentResolveConflictWithLocalErrorNotificationLocked,
                        entry
                ));
                return false;
            }

            string conflictDirectory = DataPathUtils.GetDocumentConflictDirectory(entry);

            if (await _fileSystemLockResource.IsAnyChildLockedForDeleteAsync(conflictDirectory, cToken))
            {
                _logger.Warn($"Failed to resolve conflict with local on {entry.LogName}. Because a file in the temporary directory '{Obfuscator.Path(conflictDirectory)}' is locked.");

                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.DocumentResolveConflictWithErrorNotificationTmpLocked,
                        entry
                ));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Only an explicit false cancels. A null result, as when no question window handler is
        /// set, counts as confirmed, whereas the keep-both resolver treats a missing result as a
        /// cancel.
        /// </summary>
        private bool UserConfirmsConflictResolve(RegistryEntry entry)
        {
            QuestionDialogResult result = Notifications.ShowQuestionWindow?.Invoke(
                    Messages.ConfirmResolveConflict,
                    Messages.ConfirmApplyLocalChangesTitle,
                    Messages.ConfirmApplyLocalChangesDescription
            );

            if (result?.UserConfirmed == false)
            {
                _logger.Debug($"User canceled resolving conflict with local on {entry.LogName}.");
                return false;
            }

            return true;
        }
    }
}
