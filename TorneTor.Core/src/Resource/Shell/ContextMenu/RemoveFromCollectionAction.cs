/*
 * Removes the selected documents from their parent collection in the backend. PrepareActionAsync
 * asks once for confirmation unless the question has been turned off. The base class then runs
 * RemoveFromCollectionAsync for each available entry. That method checks the type, local changes,
 * the file lock and the rights, and only then hands the removal to the local delete resource. A
 * failure for one entry shows a toast only when a single entry is selected; with several entries,
 * ConcludeActionAsync shows one summary warning instead.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using TorneTor.Resource.Rights;
using Task = System.Threading.Tasks.Task;
using TorneTor.Localization;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Settings;
using TorneTor.Utils;
using System.Linq;
using TorneTor.Notification;
using TorneTor.Service;
using TorneTor.Service.Activity;
using TorneTor.Utils.Dialog;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Removes document from its parent collection in backend.
    /// </summary>
    [ContextMenuActionAttribute(ContextMenuActionType.CmatRemoveFromCollection)]
    class RemoveFromCollectionAction : AMultiRegistryEntryContextMenuAction {

        private readonly IRightsResource _rightsResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ISettingsResource _settingsResource;
        private readonly IConnectivityTracker _connectivityTracker;
        private readonly ILocalDeleteResource _localDeleteResource;

        public RemoveFromCollectionAction(
                IRightsResource rightsResource,
                IRegistryPersistence registryPersistence,
                ISettingsResource settingsResource,
                IConnectivityTracker connectivityTracker,
                ILocalDeleteResource localDeleteResource) {
            _rightsResource = rightsResource;
            _registryPersistence = registryPersistence;
            _settingsResource = settingsResource;
            _connectivityTracker = connectivityTracker;
            _localDeleteResource = localDeleteResource;
        }



        /// <summary>
        /// Runs once, before any entry is processed. If no question window delegate is set, the
        /// result is null: this counts as confirmed and stores false for the don't-show-again
        /// setting.
        /// </summary>
        protected override Task<ExecutionResult> PrepareActionAsync(RegistryEntry[] entries, CancellationToken cToken) {
            if (!_settingsResource.DontShowRemoveDocumentFromCollectionQuestion) {
                QuestionDialogResult result = Notifications.ShowQuestionWindow?.Invoke(
                    Messages.RemoveFromCollectionQuestionTitle,
                    IsMultiselect ? Messages.RemoveFromCollectionMultipleQuestionMessage : string.Format(Messages.RemoveFromCollectionQuestionMessage, entries.First().DisplayName),
                    Messages.RemoveFromCollectionQuestionDescription,
                    true,
                    Messages.DontShowAgain,
                    false,
                    null,
                    null
                );

                // Only an explicit decline cancels. The base class then skips execution and
                // concludes with CANCELLED, which shows no toast.
                if (!(result?.UserConfirmed ?? true)) {
                    return Task.FromResult(ExecutionResult.CANCELLED);
                }
                // Saves the state selection returned with the dialog, which is offered with the
                // DontShowAgain text. If that selection is true, later runs skip the question.
                _settingsResource.DontShowRemoveDocumentFromCollectionQuestion = result?.UserStateSelection ?? false;
            }
            return Task.FromResult(ExecutionResult.OK);
        }


        protected override Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken) {
            return RemoveFromCollectionAsync(entry, cToken);
        }


        /// <summary>
        /// The checks run in order, and the first failure returns FAILED before the removal call:
        /// not a document, a pending local change, locked for delete, missing rights on the
        /// document, missing rights on the parent.
        /// </summary>
        private async Task<ExecutionResult> RemoveFromCollectionAsync(RegistryEntry entry, CancellationToken cToken) {
            ArgumentNullException.ThrowIfNull(entry);
            try {
                if (!entry.FileType.IsDocument()) {
                    Logger.Warn($"Only document can be removed from collections. {entry.LogName} is not a document.");
                    return ExecutionResult.FAILED;
                }
                if (entry.IsLocalChange) {
                    Logger.Warn($"Document {entry.LogName} with change {entry.ChangeType} cannot be removed. User needs to sync changes first.");
                    return ExecutionResult.FAILED;
                }
                if (TestFileLock.IsEntryLockedForDelete(entry)) {
                    Logger.Warn($"Document {entry.LogName} is locked and cannot be removed.");
                    ShowWarnToastIfSingleSelect(Messages.NotificationErrorDocumentLocked, entry);
                    return ExecutionResult.FAILED;
                }
                // An owner needs no remote check, because && short-circuits before the rights
                // call. Any other user must hold MANAGE_SHARINGS remotely on the document.
                if (entry.Right != RegistryRight.OWNER && !await _rightsResource.HasRemoteActiveRightForGrantAsync(entry, Grant.MANAGE_SHARINGS, cToken)) {
                    Logger.Warn($"Document {entry.LogName} cannot be removed. User lacks {Grant.MANAGE_SHARINGS} on document.");
                    ShowWarnToastIfSingleSelect(Messages.RemoveFromCollectionNotificationErrorPermissions, entry);
                    return ExecutionResult.FAILED;
                }
                RegistryEntry parentEntry = await _registryPersistence.LoadByIdAsync(entry.ParentId, cToken);
                // If the parent cannot be loaded (null), the parent rights check is skipped and
                // the removal goes ahead.
                if (parentEntry != null && !await _rightsResource.HasRemoteActiveRightForGrantAsync(parentEntry, Grant.REMOVE_DOCUMENTS, cToken)) {
                    Logger.Warn($"Document {entry.LogName} cannot be removed. User lacks {Grant.REMOVE_DOCUMENTS} on parent {parentEntry.LogName}.");
                    ShowWarnToastIfSingleSelect(Messages.RemoveFromCollectionNotificationErrorPermissions, entry);
                    return ExecutionResult.FAILED;
                }
                await _localDeleteResource.RemoveDocumentFromCollectionAsync(entry, cToken);
                return ExecutionResult.OK;
            } catch (Exception e) when (ExceptionUtils.IsConnectionError(e)) {
                Logger.Warn("Failed to remove document from collection because of a connection error", e);
                _connectivityTracker.SetDisconnected();
                return ExecutionResult.FAILED;
            } catch (Exception e) when (ExceptionUtils.IsTransientIOError(e)) {
                Logger.Warn("Failed to remove document from collection because it cannot be accessed", e);
                ShowWarnToastIfSingleSelect(Messages.NotificationErrorDocumentLocked, entry);
                return ExecutionResult.FAILED;
            } catch (Exception e) {
                Logger.Warn("Failed to remove document from collection", e);
                ShowErrorToastIfSingleSelect(Messages.RemoveDocumentFromCollectionNotificationErrorFailed, entry);
                return ExecutionResult.FAILED;
            }
        }


        /// <summary>
        /// An entry qualifies only if it is a document with a backend connection and no local
        /// change, and the DeleteDocumentsInBackend setting is on. With the setting off, no entry
        /// qualifies.
        /// </summary>
        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken) {
            return Task.FromResult(entry.FileType.IsDocument() && entry.HasBackendConnection && !entry.IsLocalChange && _settingsResource.DeleteDocumentsInBackend);
        }

        /// <summary>
        /// The multi base returns FAILED only when no entry succeeded. With three entries selected,
        /// the summary toast appears only if all three fail or are skipped; one success suppresses
        /// it. A single selection relies on the per-entry toasts.
        /// </summary>
        protected override Task ConcludeActionAsync(ExecutionResult executionResult, CancellationToken cToken) {
            if (IsMultiselect) {
                switch (executionResult) {
                    case ExecutionResult.FAILED:
                        Notifications.ShowToast?.Invoke(ToastSettings.Warn(Messages.RemoveDocumentsFromCollectionNotificationErrorFailed));
                        break;
                    case ExecutionResult.CANCELLED:
                    case ExecutionResult.OK:
                        break;
                }
            }
            return Task.CompletedTask;
        }
    }
}
