/*
 * Undoes a rejected folder rename through the shared rename-revert step, passing the error code
 * along. It shows a generic toast only when that step reports a revert and notifyUser is true;
 * unlike the document variant, no error code selects a dialog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert
{
    public class FolderRevertRenameResource : IRevertResource
    {
        private readonly IRevertRenameResource _revertRenameResource;

        public FolderRevertRenameResource(IRevertRenameResource revertRenameResource)
        {
            _revertRenameResource = revertRenameResource;
        }

        public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
        {
            if (!await _revertRenameResource.RevertRenameAsync(entry, errorCode, cToken))
            {
                return;
            }
            
            if (notifyUser && Notifications.ShowToast != null)
            {
                Notifications.ShowToast(ToastSettings.EntryError(Messages.FolderCouldNotBeRenamed, entry));
            }
        }
    }
}
