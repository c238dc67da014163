/*
 * Restores folders and collections whose deletion was rejected, or recreates them.
 * RevertChangeAsync clears the DELETED change bit and swaps the name-conflict flags for
 * ScheduledDeleteFailure and CREATED in one TransactionalAsync call. It then recreates the in-sync
 * placeholder, matches pinning to the parent, checks placeholder integrity and refreshes shell
 * status before an optional toast. RecreateFolderEntryAsync first asks the backend whether the
 * folder or collection still exists. If not, the registry row is deleted; otherwise change flags
 * and two conflict flags are cleared, Remote is added and the placeholder is recreated. In both
 * paths the in-memory entry's flags are changed alongside the stored row before the placeholder
 * calls receive it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Service.Status;
using log4net;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Resource.Revert
{
    public class FolderRevertDeleteResource : IFolderRevertDeleteResource
    {
        /// <summary>
        /// Flags added to the entry's status when a deletion is reverted.
        /// </summary>
        private const RegistryStatus STATUS_TO_ADD_ON_REVERT = RegistryStatus.ScheduledDeleteFailure | RegistryStatus.CREATED;

        /// <summary>
        /// Delete revert clears all three name-conflict kinds. This mask shares no flag with the
        /// add mask, so the order of adding and removing does not matter.
        /// </summary>
        private const RegistryStatus STATUS_TO_REMOVE_ON_REVERT =
            RegistryStatus.MovedNameConflict | RegistryStatus.DuplicatedNameConflict | RegistryStatus.DeletedNameConflict;

        /// <summary>
        /// Recreation clears only the moved and deleted conflicts, so DuplicatedNameConflict
        /// survives.
        /// </summary>
        private const RegistryStatus STATUS_TO_REMOVE_ON_RECREATE = RegistryStatus.MovedNameConflict | RegistryStatus.DeletedNameConflict;


        private readonly IPlaceholderResource _placeholderResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IDbExecutor _dbExecutor;
        private readonly IDirectoryPinResource _directoryPinResource;
        private readonly ISyncCustomShellStatusService _customShellStatusService;
        private readonly IFolderRestClient _folderRestClient;
        private readonly ICollectionRestClient _collectionRestClient;
        private readonly ILog _logger = LogManager.GetLogger(typeof(FolderRevertDeleteResource));

        public FolderRevertDeleteResource(IPlaceholderResource placeholderResource, IDbExecutor dbExecutor,
            IDirectoryPinResource directoryPinResource, ISyncCustomShellStatusService syncCustomShellStatusService,
            IFolderRestClient folderRestClient, ICollectionRestClient collectionRestClient, IPlaceholderIntegrityResource placeholderIntegrityResource)
        {
            _placeholderResource = placeholderResource;
            _dbExecutor = dbExecutor;
            _directoryPinResource = directoryPinResource;
            _customShellStatusService = syncCustomShellStatusService;
            _folderRestClient = folderRestClient;
            _collectionRestClient = collectionRestClient;
            _placeholderIntegrityResource = placeholderIntegrityResource;
        }

        public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
        {
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
            {
                // Remove the DELETED change bit so the sync engine doesn't reapply the deletion.
                entry.ChangeType = entry.ChangeType & ~RegistryChangeType.DELETED;
                // The remove mask is DELETED and the add mask NONE, matching the in-memory change
                // on the line above.
                await persistence.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.DELETED,
                    RegistryChangeType.NONE, token);
                await persistence.UpdateStatusByIdAsync(entry.Id, STATUS_TO_REMOVE_ON_REVERT, STATUS_TO_ADD_ON_REVERT, token);
                // The same masks are applied in memory, e.g. DeletedNameConflict|Remote becomes
                // Remote|ScheduledDeleteFailure|CREATED.
                entry.Status = (entry.Status | STATUS_TO_ADD_ON_REVERT) & ~STATUS_TO_REMOVE_ON_REVERT;
                // Only error code 309 on an entry with a CollectionId takes this branch; other
                // codes leave collection rows untouched.
                if (errorCode == 309 && entry.CollectionId != null)
                {
                    // Mark the collection as duplicated so the user can fix it like any collection deletion error.
                    entry.Status |= RegistryStatus.DuplicatedCollection;
                    // CollectionId is passed both as the backend id and as the collection id.
                    // DuplicatedCollection is added, and nothing is removed, on rows matching that
                    // value in both.
                    await persistence.UpdateStatusByBackendIdAndCollectionIdAsync(entry.CollectionId, entry.CollectionId,
                        RegistryStatus.NONE, RegistryStatus.DuplicatedCollection, token);
                }
            }, cToken);
            // Runs after the transaction call has finished, so the placeholder is created from the
            // already updated entry.
            _placeholderResource.CreatePlaceholderForEntry(entry, CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
            // Checks the parent directory's pin state and pins the restored folder to match.
            await _directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(entry, cToken);
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
            _customShellStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));
            if (notifyUser && Notifications.ShowToast != null)
            {
                Notifications.ShowToast(ToastSettings.EntryError(Messages.PathCouldNotBeDeleted, entry));
            }
        }

        public async Task RecreateFolderEntryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Types other than Folder and Collection count as existing; see
            // FolderExistsRemotelyAsync.
            if (!await FolderExistsRemotelyAsync(entry, cToken))
            {
                _logger.Warn(entry.LogName + " does not exist in backend. Not recreating " + entry.FileType.ToString().ToLower() + ". Deleting registry entry.");
                // Only the registry row is removed; no placeholder is created or touched here.
                await _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) => p.DeleteByIdAsync(entry.Id, token), cToken);
                return;
            }

            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
            {
                // Clear the change type flags so the sync engine doesn't
                // treat the re-created entry as a pending local modification.
                entry.ChangeType = RegistryChangeType.NONE;
                // The remove mask ALL clears every stored change bit, matching the in-memory NONE
                // set above.
                await persistence.UpdateChangeTypeByIdAsync(entry.Id, RegistryChangeType.ALL,
                    RegistryChangeType.NONE, token);
                // Unlike the delete revert, Remote is added here and DuplicatedNameConflict is
                // kept.
                await persistence.UpdateStatusByIdAsync(entry.Id, STATUS_TO_REMOVE_ON_RECREATE, RegistryStatus.Remote, token);
                // Remote is not added to the in-memory status, so it differs from the stored
                // row afterwards.
                entry.Status = entry.Status & ~STATUS_TO_REMOVE_ON_RECREATE;
            }, cToken);

            var flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC;
            // For hydrated entries, the flag tells the cloud filter that the directory's children
            // are already present locally, so it does not populate them on demand.
            if (entry.IsHydrated)
            {
                flags |= CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION;
            }
            _placeholderResource.CreatePlaceholderForEntry(entry, flags);
            await _directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(entry, cToken);
            _customShellStatusService.UpdateSyncStatusById(entry.Id, nameof(RecreateFolderEntryAsync));
        }

        private async Task<bool> FolderExistsRemotelyAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Folders and collections are checked through their own REST client by user and
            // backend id; every other type is treated as existing.
            return entry.FileType switch
            {
                RegistryType.Folder => await _folderRestClient.FolderExistsAsync(entry.UserId, entry.BackendId, cToken),
                RegistryType.Collection => await _collectionRestClient.CollectionExistsAsync(entry.UserId, entry.BackendId, cToken),
                _ => true
            };
        }
    }
}
