/*
 * Locks one or more documents and adapts its toasts to the selection size. For a single entry,
 * NotifyUser shows a toast for each lock outcome. When several entries are selected, per-entry
 * toasts are suppressed, and ConcludeActionAsync shows one summary toast based on the overall
 * execution result it receives.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatLock)]
    internal class LockDocumentsAction : AMultiRegistryEntryContextMenuAction
    {
        private readonly ILockResource _lockResource;

        public LockDocumentsAction(ILockResource lockResource)
        {
            _lockResource = lockResource;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry payload, CancellationToken cToken)
        {
            var lockResult = await _lockResource.LockAsync(payload, cToken);
            NotifyUser(lockResult, payload);
            // Every lock result other than OK, including a connection failure, counts as FAILED.
            return lockResult == LockResult.OK ? ExecutionResult.OK : ExecutionResult.FAILED;
        }

        private void NotifyUser(LockResult lockResult, RegistryEntry entry)
        {
            if (IsMultiselect)
            {
                return;
            }

            // FAILED_CONNECTION and any other value fall through without a toast.
            switch (lockResult)
            {
                case LockResult.FAILED_PERMISSIONS:
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryWarn(Messages.DocumentLockingFailedPermissions, entry));
                    break;

                case LockResult.FAILED:
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryWarn(Messages.DocumentLockingFailed, entry));
                    break;

                case LockResult.OK:
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryInfo(Messages.DocumentLockedSuccessfully, entry, Messages.DocumentLockedTitle));
                    break;
            }
        }

        protected override Task ConcludeActionAsync(ExecutionResult executionResult, CancellationToken cToken)
        {
            if (!this.IsMultiselect)
            {
                return Task.CompletedTask;
            }

            // Any result other than OK or FAILED, such as CANCELLED, shows no summary toast.
            switch (executionResult)
            {
                case ExecutionResult.OK:
                    Notifications.ShowToast?.Invoke(ToastSettings.Info(Messages.DocumentsLockedSuccessfully));
                    break;
                case ExecutionResult.FAILED:
                    Notifications.ShowToast?.Invoke(ToastSettings.Warn(Messages.DocumentsLockingFailed));
                    break;
            }

            return Task.CompletedTask;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Offered for documents with a backend connection that are not already locked.
            return Task.FromResult(
                entry.FileType.IsDocument() &&
                entry.HasBackendConnection &&
                !entry.Status.HasFlag(RegistryStatus.Locked));
        }
    }
}
