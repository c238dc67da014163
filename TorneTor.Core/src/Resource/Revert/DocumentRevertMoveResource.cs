/*
 * Undoes a rejected document move through the shared move-revert step, then rebuilds placeholder
 * state in the folder the document had been moved into and tells the user with a toast. The
 * registry entry of that folder is loaded before the revert, because the revert takes the document
 * out of it. Afterwards that entry drives a fetch that recreates the folder's placeholders marked
 * in sync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Resource.Revert
{
    public class DocumentRevertMoveResource : IDocumentRevertMoveResource
    {
        private readonly IRevertMoveResource _revertMoveResource;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly IRegistryPersistence _registryPersistence;

        public DocumentRevertMoveResource(IRevertMoveResource revertMoveResource, IPlaceholderResource placeholderResource,
            IRegistryPersistence registryPersistence)
        {
            _revertMoveResource = revertMoveResource;
            _placeholderResource = placeholderResource;
            _registryPersistence = registryPersistence;
        }

        public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));
            // The directory part of the current FilePath is the folder the document was moved
            // into, e.g. "A\B\doc.txt" gives "A\B".
            var currentParentPath = System.IO.Path.GetDirectoryName(entry.FilePath);
            var currentParent = await _registryPersistence.LoadByFilePathAsync(currentParentPath, cToken);

            // In RevertMoveAsync, false means nothing was moved back: there was no previous-parent
            // information, or the entry was deleted instead. In that case no placeholder refresh
            // or toast follows.
            if (!await _revertMoveResource.RevertMoveAsync(entry, cToken))
            {
                return;
            }

            // Recreate placeholders so that folder placeholder state doesn't show up as invalid after move revert
            if (currentParent != null)
            {
                await _placeholderResource.FetchCreatePlaceholdersInDirectoryAsync(currentParent, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC, cToken);
            }

            // ShowToast is a static delegate that may be unset. notifyUser is false when
            // FolderRevertCreateResource reverts nested children.
            if (notifyUser && Notifications.ShowToast != null)
            {
                Notifications.ShowToast(ToastSettings.EntryError(Messages.DocumentCouldNotBeMoved, entry));
            }
        }
    }
}
