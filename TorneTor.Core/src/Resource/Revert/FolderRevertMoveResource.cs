/*
 * Undoes a rejected folder move through the shared move-revert step. Only if the folder was
 * actually moved back, it re-applies pinning to match the restored parent and shows a toast unless
 * notifyUser is false. Unlike the document variant, it does not rebuild placeholders in the folder
 * it was moved into.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert
{
    public class FolderRevertMoveResource : IFolderRevertMoveResource
    {
        private readonly IRevertMoveResource _revertMoveResource;
        private readonly IDirectoryPinResource _directoryPinResource;

        public FolderRevertMoveResource(IRevertMoveResource revertMoveResource, IDirectoryPinResource directoryPinResource)
        {
            _revertMoveResource = revertMoveResource;
            _directoryPinResource = directoryPinResource;
        }

        public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
        {
            if (!await _revertMoveResource.RevertMoveAsync(entry, cToken))
            {
                return;
            }
            // Pin state is checked after the move, so it follows the restored parent, not the one
            // the folder was moved into.
            await _directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(entry, cToken);
            if (notifyUser && Notifications.ShowToast != null)
            {
                Notifications.ShowToast(ToastSettings.EntryError(Messages.FolderCouldNotBeMoved, entry));
            }
        }
    }
}
