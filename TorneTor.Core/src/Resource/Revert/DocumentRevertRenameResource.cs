/*
 * Undoes a rejected document rename through the shared rename-revert step, passing the error code
 * along. It then picks a warning dialog or a toast from that code. Nothing is shown when the step
 * reports false or the caller passes notifyUser false.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert
{
    public class DocumentRevertRenameResource : IRevertResource
    {
        private readonly IRevertRenameResource _revertRenameResource;

        public DocumentRevertRenameResource(IRevertRenameResource revertRenameResource)
        {
            _revertRenameResource = revertRenameResource;
        }

        public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
        {
            if (!await _revertRenameResource.RevertRenameAsync(entry, errorCode, cToken))
            {
                return;
            }

            if (!notifyUser)
            {
                return;
            }
            // Code 201 opens the locked-document warning dialog and 308 the archived-document
            // dialog. Any other code, or no code at all, falls back to the generic
            // could-not-be-renamed toast.
            if (errorCode.HasValue)
            {
                switch (errorCode.Value)
                {
                    case 201:
                        // The null-conditional Invoke skips the dialog silently when no handler is
                        // registered.
                        Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING, Messages.DocumentLockedTitle, Messages.DocumentLockedText);
                        break;
                    case 308:
                        Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING, Messages.DocumentArchivedTitle, Messages.DocumentArchivedText);
                        break;
                    default:
                        Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentCouldNotBeRenamed, entry));
                        break;
                }
            }
            else
            {
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(Messages.DocumentCouldNotBeRenamed, entry));
            }
        }
    }
}
