/*
 * Deletes a single document locally from the shell context menu after a series of guard checks.
 * The checks run in order: the entry must be a document, have no pending local change and not be
 * locked for deletion, and the tenant settings must allow the user to delete it. Each failed check
 * is logged, and the lock and permission failures also show a toast. An optional confirmation
 * question can be switched off for later runs, and the deletion itself is handed to the local
 * delete resource.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Users;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatDelete)]
    internal class DeleteAction : ASingleRegistryEntryContextMenuAction
    {
        private readonly ISettingsResource _settingsResource;
        private readonly ILocalDeleteResource _localDeleteResource;
        private readonly ITenantSettingsResource _tenantSettingsResource;

        public DeleteAction(ISettingsResource settingsResource, ILocalDeleteResource localDeleteResource, ITenantSettingsResource tenantSettingsResource)
        {
            _settingsResource = settingsResource;
            _localDeleteResource = localDeleteResource;
            _tenantSettingsResource = tenantSettingsResource;
        }

        protected override Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            return DeleteDocumentAsync(entry, cToken);
        }

        private async Task<ExecutionResult> DeleteDocumentAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));

            try
            {
                if (!entry.FileType.IsDocument())
                {
                    Logger.Warn($"Only documents may be deleted this way. {entry.LogName} is not a document.");
                    return ExecutionResult.FAILED;
                }

                // A pending local change would be lost by deleting, so the user has to sync first;
                // this check shows no toast.
                if (entry.IsLocalChange)
                {
                    Logger.Warn($"Document {entry.LogName} with change {entry.ChangeType} cannot be deleted. User needs to sync changes first.");
                    return ExecutionResult.FAILED;
                }

                if (TestFileLock.IsEntryLockedForDelete(entry))
                {
                    Logger.Warn($"Document {entry.LogName} is locked and cannot be deleted.");
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.NotificationErrorDocumentLocked, entry));
                    return ExecutionResult.FAILED;
                }

                if (!(await _tenantSettingsResource.CanUserPerformChangeAsync(RegistryChangeType.DELETED, entry, cToken)))
                {
                    Logger.Warn($"Document {entry.LogName} cannot be removed. User lacks the required permissions on the document.");
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DeleteNotificationErrorPermissions, entry));
                    return ExecutionResult.FAILED;
                }

                // The question is asked unless the user chose earlier to stop showing it.
                if (!_settingsResource.DontShowDeleteDocumentQuestion)
                {
                    QuestionDialogResult dialogResult = Notifications.ShowQuestionWindow?.Invoke(Messages.DeleteQuestionTitle, string.Format(Messages.DeleteQuestionMessage, entry.DisplayName), Messages.DeleteQuestionDescription, true, Messages.DontShowAgain, false);
                    // If no question window handler is registered, the result is null and the
                    // deletion proceeds as if confirmed; only an explicit refusal cancels.
                    if (!(dialogResult?.UserConfirmed ?? true))
                    {
                        return ExecutionResult.CANCELLED;
                    }

                    // Stores the "don't show again" checkbox state; a null dialog result stores
                    // false, so the question appears again next time.
                    _settingsResource.DontShowDeleteDocumentQuestion = dialogResult?.UserStateSelection ?? false;
                }

                await _localDeleteResource.DeleteDocumentAsync(entry, cToken);

                return ExecutionResult.OK;
            }
            catch (Exception ex) when (ExceptionUtils.IsTransientIOError(ex))
            {
                Logger.Warn("Failed to delete document because it cannot be accessed", ex);
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.NotificationErrorDocumentLocked, entry));
                return ExecutionResult.FAILED;
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to delete document", ex);
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DeleteNotificationErrorFailed, entry));
                return ExecutionResult.FAILED;
            }
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Offered only for documents without local changes, and hidden when the settings say
            // documents are deleted in the backend instead.
            return Task.FromResult(entry != null && entry.FileType.IsDocument() && !entry.IsLocalChange && !_settingsResource.DeleteDocumentsInBackend);
        }
    }
}
