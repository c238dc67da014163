/*
 * Handles a folder-unshared event for one user by either removing the local folder or only
 * updating its sharing state. It finds the folder in the local registry by backend id, fetches it
 * with path and permissions from the server, and removes it locally when it sits directly under a
 * tenant entry and is now reachable only through a public collection, or when a call reports it
 * not found. Otherwise it re-syncs rights if the server still marks the folder shared, or clears
 * rights and the Shared status if not. Locked child files stop processing with a
 * TemporaryException before anything changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Folder;
using TorneTor.Model.Registry;
using TorneTor.Utils.SyncEvents;
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Folders;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("folder-unshared")]
    public sealed class FolderUnsharedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof (FolderUnsharedEndpoint));

        private readonly IRegistryPersistence _registryPersistence;
        private readonly IFolderRestClient _folderRestClient;
        private readonly IFolderSyncResource _folderSyncResource;
        private readonly IFolderResource _folderResource;
        private readonly IFoldersRestClient _foldersRestClient;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly IRightsResource _rightsResource;
        private readonly IHiddenLocationPersistence _hiddenLocationPersistence;

        public FolderUnsharedEndpoint(
            IRegistryPersistence registryPersistence, 
            IFolderRestClient folderRestClient, 
            IFolderSyncResource folderSyncResource, 
            IFolderResource folderResource, 
            IFoldersRestClient foldersRestClient, 
            ISyncCustomShellStatusService shellStatusService, 
            IRightsResource rightsResource, 
            IHiddenLocationPersistence hiddenLocationPersistence)
        {
            _registryPersistence = registryPersistence;
            _folderRestClient = folderRestClient;
            _folderSyncResource = folderSyncResource;
            _folderResource = folderResource;
            _foldersRestClient = foldersRestClient;
            _shellStatusService = shellStatusService;
            _rightsResource = rightsResource;
            _hiddenLocationPersistence = hiddenLocationPersistence;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            // The "folder" detail is a backend id, which is why the registry is searched by
            // backend id.
            var folderId = entry.GetStringDetail("folder");
            var folderEntry = await _registryPersistence.LoadFirstByBackendIdAsync(folderId, cToken);
            if (folderEntry == null)
            {
                _logger.Debug($"Folder '{folderId}' no longer exists in the registry. " +
                              "Ignoring folder unshare.");
                // Hidden-location records for the folder and its descendants are still removed
                // when the registry has no entry.
                await _hiddenLocationPersistence.RemoveWithDescendantsAsync(folderId, cToken);

                return;
            }

            try
            {
                // Checked before any change, so a locked file cannot leave the folder partly
                // removed; the exception goes back to the caller.
                if (TestFileLockMultiple.IsAnyChildEntryLockedForDelete(folderEntry))
                {
                    throw new TemporaryException($"Un-share of folder {folderEntry.LogName} cannot be processed at this point because on or more containing files are locked.");
                }

                var parentEntry = await _registryPersistence.LoadByIdAsync(folderEntry.ParentId, cToken);
                // A missing parent means the event is ignored and nothing is changed.
                if (parentEntry == null)
                {
                    _logger.Debug($"Ignoring folder un-share event because the folders parent '{folderEntry.ParentId}' does not exist in the registry.");

                    return;
                }

                var folderOnServer = await _folderRestClient.GetFolderAsync(userId, folderId,
                    FolderFields.GetDefaultWith(FolderOptionalFields.Path, FolderOptionalFields.Permissions),
                    cToken);

                // Only folders directly under a tenant entry can be removed; because of &&, the
                // extra server lookups run only for those.
                var processedAsUnShare = parentEntry.FileType == RegistryType.TENANT;

                processedAsUnShare = processedAsUnShare && await IsFolderOnlyVisibleViaPublicCollectionAsync(userId, folderOnServer, cToken);

                if (processedAsUnShare)
                {
                    await _folderSyncResource.RemoveNoLongerVisibleFolderAsync(folderEntry, cToken);
                    await _hiddenLocationPersistence.RemoveWithDescendantsAsync(folderId, cToken);
                    Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(folderEntry, entry));

                    return;
                }

                // The server's Shared flag decides between refreshing rights and dropping the
                // local shared state.
                if (folderOnServer.Shared)
                {
                    await _rightsResource.SyncFolderRightWithRemoteAsync(userId, folderEntry.BackendId, cToken);
                }
                else
                {
                    await _rightsResource.ClearRightsAsync(folderEntry.BackendId, cToken);
                    // Called after the rights are cleared, then the shell sync status for the
                    // entry is refreshed to match the registry change.
                    await _registryPersistence.UpdateStatusByIdAsync(folderEntry.Id, RegistryStatus.Shared, RegistryStatus.NONE, cToken);
                    _shellStatusService.UpdateSyncStatusById(folderEntry.Id);
                    Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(folderEntry, entry));
                }
            }
            catch (NotFoundException)
            {
                // A NotFoundException from any awaited call in the try block is handled like a
                // confirmed unshare: the folder is removed locally and a sync event is raised.
                await _folderSyncResource.RemoveNoLongerVisibleFolderAsync(folderEntry, cToken);
                await _hiddenLocationPersistence.RemoveWithDescendantsAsync(folderId, cToken);
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(folderEntry, entry));
            }
        }

        /// <summary>
        /// Returns false at once if the folder belongs to a syncable collection; otherwise it
        /// checks the folder and its ancestors, e.g. a path of two ids gives three folders, and
        /// returns true only if none is shared with the user.
        /// </summary>
        private async Task<bool> IsFolderOnlyVisibleViaPublicCollectionAsync(
            string userId,
            Rest.Clients.Folders.Folder folderOnServer,
            CancellationToken cToken)
        {
            // If a folder and all it's parent folders are only visible via public collection the user should see this as a folder unshare
            // and remove the folder from the local sync.

            if (await _folderResource.IsPartOfSyncableCollectionAsync(userId, folderOnServer, cToken))
            {
                return false;
            }
            
            var folders = new List<IFolderBaseData>{ folderOnServer };

            // A null or empty path means only the folder itself is checked.
            if (folderOnServer.Path?.Any() ?? false)
            {
                var parentFolders = await _foldersRestClient.GetFoldersAsync(
                    FolderFetchParams.ByIdWithId(userId, folderOnServer.Path),
                    cToken);

                // If the parent lookup returns null, only the folder itself is checked.
                if (parentFolders != null)
                {
                    folders.AddRange(parentFolders);    
                }
            }

            return !await _folderResource.IsAnyFolderSharedWithUserAsync(folders, userId, cToken);
        }
    }
}
