/*
 * Unlocks the selected documents through the lock resource. For each entry that passes the
 * availability test, a successful unlock pauses auto-locking on the entry's path. With a single
 * entry, success shows a toast and failure shows a warning. With several entries,
 * ConcludeActionAsync shows one summary toast instead of the per-entry toasts.
 */
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Documents;
using TorneTor.Service;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Unlocks selected documents.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatUnlock)]
    class UnlockDocumentsAction : AMultiRegistryEntryContextMenuAction {

        private readonly ILockResource _lockResource;
        private readonly IUserPersistence _userPersistence;
        private readonly IAutoLockService _autoLockService;

        public UnlockDocumentsAction(ILockResource lockResource, IUserPersistence userPersistence, IAutoLockService autoLockService) {
            _lockResource = lockResource;
            _userPersistence = userPersistence;
            _autoLockService = autoLockService;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken) {
            if (await _lockResource.UnlockAsync(entry, cToken) == UnlockResult.OK) {
                //When selected by the user, do not autolock the document
                _autoLockService.PauseAutoLockOnPath(entry.FilePath);
                //Multiple calls would spam toasts
                if (!IsMultiselect) {
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryInfo(Localization.Messages.DocumentUnlockedSuccessfully, entry));
                }
                return ExecutionResult.OK;
            }
            // Reached for every UnlockAsync result other than OK.
            ShowWarnToastIfSingleSelect(Localization.Messages.DocumentUnlockingFailed, entry);
            return ExecutionResult.FAILED;
        }

        /// <summary>
        /// A document with a backend connection qualifies if its status has LockedOwner. Otherwise
        /// it needs the Locked flag and must either be owned or carry an admin UserId. Example:
        /// Locked set, LockedOwner unset, IsOwned false and role admin gives true.
        /// </summary>
        protected override async Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken) {
            if (!entry.FileType.IsDocument()) {
                return false;
            }
            if (!entry.HasBackendConnection) {
                return false;
            }
            if (entry.Status.HasFlag(RegistryStatus.LockedOwner)) {
                return true;
            }
            if (!entry.Status.HasFlag(RegistryStatus.Locked)) {
                return false;
            }
            return entry.IsOwned || await IsAdminUserAsync(entry.UserId, cToken);
        }

        /// <summary>
        /// The multi base reports OK if any entry was unlocked, so two successes and one failure
        /// show the success toast. The failure toast appears only when none was unlocked.
        /// </summary>
        protected override Task ConcludeActionAsync(ExecutionResult executionResult, CancellationToken cToken) {
            if (IsMultiselect) {
                switch (executionResult) {
                    case ExecutionResult.OK:
                        Notifications.ShowToast?.Invoke(ToastSettings.Info(Localization.Messages.DocumentsUnlockedSuccessfully));
                        break;
                    case ExecutionResult.FAILED:
                        Notifications.ShowToast?.Invoke(ToastSettings.Info(Localization.Messages.DocumentsUnlockingFailed));
                        break;
                }
            }
            return Task.CompletedTask;
        }

        private async Task<bool> IsAdminUserAsync(string userId, CancellationToken cToken) {
            // A user that cannot be loaded gives a null role and so false. The role must equal
            // admin exactly, because the string comparison is case-sensitive.
            return (await _userPersistence.LoadUserAsync(userId, cToken))?.Role == "admin";
        }
    }
}
