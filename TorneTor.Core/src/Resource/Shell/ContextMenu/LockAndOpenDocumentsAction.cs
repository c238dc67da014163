/*
 * Locks a document through the lock resource and opens it with its default application through the
 * shell only if the lock succeeds. Each lock outcome maps to its own toast, except a connection
 * failure or unknown value, which stays silent. Any lock result other than OK ends the action as
 * FAILED without opening the file.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents;
using TorneTor.Utils;

namespace TorneTor.Resource.Shell.ContextMenu
{
    /// <summary>
    /// an action to lock and open a document
    /// a complementary action of OpenDocumentsAction.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatLockAndOpen)]
    public class LockAndOpenDocumentsAction : ASingleRegistryEntryContextMenuAction
    {
        private readonly ILockResource _lockResource;
        private readonly IProcessUtils _processUtils;

        public LockAndOpenDocumentsAction(ILockResource lockResource, IProcessUtils processUtils)
        {
            _lockResource = lockResource;
            _processUtils = processUtils;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Execution checks the document type again even though availability already requires
            // it.
            if (!entry.FileType.IsDocument())
            {
                return ExecutionResult.FAILED;
            }

            var lockResult = await _lockResource.LockAsync(entry, cToken);
            switch (lockResult)
            {
                case LockResult.OK:
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryInfo(Messages.DocumentLockedSuccessfully, entry, Messages.DocumentLockedTitle));
                    // The success toast is shown before opening, so it still appears when opening
                    // fails afterwards and the action returns FAILED.
                    return OpenWithDefaultApp(entry);

                case LockResult.FAILED:
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryWarn(Messages.DocumentLockingFailed, entry));
                    break;

                case LockResult.FAILED_PERMISSIONS:
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryWarn(Messages.DocumentLockingFailedPermissions, entry));
                    break;

                case LockResult.FAILED_CONNECTION:
                default:
                    // no notification needed
                    break;
            }

            return ExecutionResult.FAILED;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Offered only for documents with a backend connection that are not already locked; a
            // null entry yields false.
            return Task.FromResult(
                entry != null &&
                entry.FileType.IsDocument() &&
                entry.HasBackendConnection &&
                !entry.Status.HasFlag(RegistryStatus.Locked));
        }

        private ASingleRegistryEntryContextMenuAction.ExecutionResult OpenWithDefaultApp(RegistryEntry document)
        {
            // An opening failure is logged and shown as an error toast rather than thrown, and the
            // method returns FAILED.
            try
            {
                _processUtils.OpenWithShell(document.GetFullPath());
                return ExecutionResult.OK;
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to open document {document.LogName}", e);
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentCouldNotBeOpened, document));
            }

            return ExecutionResult.FAILED;
        }
    }
}
