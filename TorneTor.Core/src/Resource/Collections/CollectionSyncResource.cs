/*
 * Brings a cloud collection into the local sync tree as a registry entry with a placeholder
 * folder, and removes it again. Every SyncCollectionAsync overload ends in the one taking a user
 * id and a Collection, fetching the collection over REST first when only its id is given. That
 * method returns null without changing anything unless the collection can be synced, its tenant is
 * known locally, neither is hidden and the tenant folder exists on disk. It then locks the
 * affected documents and creates or reuses the entry and placeholder. It re-parents shared
 * folders, checks integrity and pinning, and releases the locks in a finally block. Both delete
 * methods cancel pending tasks for the entry, throw TemporaryException while child files are
 * locked, and unsync the user once no Synced entries remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Persistence.User;
using TorneTor.Resource.Folders;
using TorneTor.Resource.Integrity;
using TorneTor.Resource.Revert;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Collections
{
    public class CollectionSyncResource : ICollectionSyncResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(CollectionSyncResource));

        private readonly ICollectionRestClient _collectionRestClient;
        /// <summary>
        /// Used only by DeleteCollectionAsync, which reverts the change instead of deleting when
        /// some documents or folders are to be skipped.
        /// </summary>
        private readonly CollectionRevertDeleteResource _collectionRevertDelete;
        private readonly IDbExecutor _dbExecutor;
        private readonly IDirectoryPinResource _directoryPinResource;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IFolderSyncResource _folderSyncResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        /// <summary>
        /// Consulted for both the collection's backend id and its tenant's backend id; either one
        /// being hidden stops the sync.
        /// </summary>
        private readonly IHiddenLocationPersistence _hiddenLocationPersistence;
        private readonly IPlaceholderResource _placeholderResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IUserGroupPersistence _userGroupPersistence;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly IUserSyncResource _userSyncResource;
        
        /// <summary>
        /// The registryPersistenceUtils parameter is stored as _registryPersistenceResource; all
        /// other parameters map to the field of matching name.
        /// </summary>
        public CollectionSyncResource(
            IUserSyncResource userSyncResource,
            IRegistryPersistence registryPersistence,
            IUserGroupPersistence userGroupPersistence,
            IFileSystemResource fileSystemResource,
            IFolderSyncResource folderSyncResource,
            ICollectionRestClient collectionRestClient,
            IDbExecutor dbExecutor,
            IPlaceholderResource placeholderResource,
            IRegistryPersistenceResource registryPersistenceUtils,
            IDirectoryPinResource directoryPinResource,
            CollectionRevertDeleteResource collectionRevertDelete,
            ISyncCustomShellStatusService shellStatusService,
            IPlaceholderIntegrityResource placeholderIntegrityResource,
            IHiddenLocationPersistence hiddenLocationPersistence)
        {
            _userSyncResource = userSyncResource;
            _registryPersistence = registryPersistence;
            _userGroupPersistence = userGroupPersistence;
            _fileSystemResource = fileSystemResource;
            _folderSyncResource = folderSyncResource;
            _collectionRestClient = collectionRestClient;
            _dbExecutor = dbExecutor;
            _placeholderResource = placeholderResource;
            _registryPersistenceResource = registryPersistenceUtils;
            _directoryPinResource = directoryPinResource;
            _collectionRevertDelete = collectionRevertDelete;
            _shellStatusService = shellStatusService;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _hiddenLocationPersistence = hiddenLocationPersistence;
        }

        /// <summary>
        /// Fetches the collection for the given user and hands it on with user.Id; a null REST
        /// result is logged and yields null, so callers must handle null.
        /// </summary>
        public async Task<RegistryEntry> SyncCollectionAsync(UserData user, string collectionId, CancellationToken cToken)
        {
            var collection = await _collectionRestClient.GetCollectionAsync(user.Id, collectionId, cToken);
            if (collection == null)
            {
                _logger.WarnFormat(
                    $"Failed to fetch collection information for '{collectionId}' and user '{user.Id}'.");
                return null;
            }

            return await SyncCollectionAsync(user, collection, cToken);
        }

        /// <summary>
        /// Adapter that drops everything from UserData except its Id.
        /// </summary>
        public Task<RegistryEntry> SyncCollectionAsync(UserData user, Collection collection, CancellationToken cToken)
        {
            return SyncCollectionAsync(user.Id, collection, cToken);
        }

        /// <summary>
        /// Same fetch-then-delegate path as the UserData overload, for callers that only hold a
        /// user id.
        /// </summary>
        public async Task<RegistryEntry> SyncCollectionAsync(string userId, string collectionId, CancellationToken cToken)
        {
            var collection = await _collectionRestClient.GetCollectionAsync(userId, collectionId, cToken);
            if (collection == null)
            {
                _logger.WarnFormat(
                    $"Failed to fetch collection information for '{collectionId}' and user '{userId}'.");
                return null;
            }

            return await SyncCollectionAsync(userId, collection, cToken);
        }

        /// <summary>
        /// Returns the registry entry of the synced collection, or null when any precondition below
        /// fails; only failure to lock the affected documents ends in an exception.
        /// </summary>
        public async Task<RegistryEntry> SyncCollectionAsync(string userId, Collection collection, CancellationToken cToken)
        {
            // Collections that are not syncable are dropped silently, without a log line.
            if (!SyncUtils.CanBeSynced(collection))
            {
                return null;
            }

            // The tenant is the collection's parent, so nothing can be created without its local
            // entry.
            var tenantEntry = await _registryPersistence.LoadTenantForUserAsync(userId, cToken);
            if (tenantEntry == null)
            {
                _logger.Warn($"Dropping collection creation for '{Obfuscator.Path(collection.CleanName())}'({collection.Id}) because its tenant could not be found locally.");
                return null;
            }

            // The tenant is only queried when the collection itself is not hidden; a hit on either
            // one skips the sync.
            var isHidden = await _hiddenLocationPersistence.IsLocationHiddenAsync(collection.Id, cToken);
            if (!isHidden)
            {
                isHidden = await _hiddenLocationPersistence.IsLocationHiddenAsync(tenantEntry.BackendId, cToken);
            }

            if (isHidden)
            {
                _logger.Debug($"Skipping sync for hidden collection '{Obfuscator.Path(collection.CleanName())}' ({collection.Id}). The collection or its tenant is hidden.");
                return null;
            }

            // The placeholder is created inside the tenant folder, so the tenant must already
            // exist on disk.
            if (!Directory.Exists(tenantEntry.GetFullPath()))
            {
                _logger.Warn("Won't create cloud collection '" + Obfuscator.Path(collection.CleanName()) + "' as the tenant has not been created yet. It should be created via on demand placeholder fetch.");
                return null;
            }

            // Locks are taken before any registry or disk change. If they cannot all be obtained,
            // TemporaryException is thrown before the try block is entered, so there is nothing to
            // dispose.
            var fileLocks = await TryGetOpLocksOnLocalCollection(tenantEntry, collection, cToken);
            try
            {
                // An existing entry with this backend id is reused, so calling the sync again does
                // not create a second entry.
                var collectionEntry = await _registryPersistence.LoadCollectionByBackendIdAsync(collection.Id, cToken);
                if (collectionEntry == null)
                {
                    collectionEntry =
                        await _registryPersistenceResource.CreateCollectionEntryAsync(_registryPersistence,
                            _userGroupPersistence, collection, tenantEntry,
                            cToken);
                }

                // The placeholder is created already marked in sync, and only when the entry is
                // not yet on disk.
                if (!collectionEntry.ExistsInFileSystem)
                {
                    _placeholderResource.CreatePlaceholderForEntry(collectionEntry,
                        Vanara.PInvoke.CldApi.CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC);
                }

                // Lets shared folders of this collection that exist under the tenant take the
                // collection as their new parent; the held locks are passed along so those locked
                // documents can still be moved.
                await _folderSyncResource.HandleNewParentAvailableForCloudViewAsync(tenantEntry, collection.Id,
                    fileLocks,
                    cToken);
                // Integrity and pinning are checked only after the entry and its placeholder both
                // exist.
                await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(collectionEntry, cToken);
                await _directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(collectionEntry, cToken);

                // The caller name is passed along with the entry id for the shell status refresh.
                _shellStatusService.UpdateSyncStatusById(collectionEntry.Id, nameof(SyncCollectionAsync));

                return collectionEntry;
            }
            finally
            {
                // Runs on success and on exception, so the document handles are always released
                // once they were obtained.
                if (fileLocks != null)
                {
                    fileLocks.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes the collection folder but first rescues its shared folders into the tenant, all
        /// inside one database transaction.
        /// </summary>
        public async Task DeleteCollectionWithLostFoundButKeepSharedFoldersAsync(RegistryEntry collectionEntry, string userId, CancellationToken cToken)
        {
            // Cancelling queued work for this entry first keeps it from acting on a folder that is
            // about to go away.
            TaskManagementUtil.CancelRegistryId(collectionEntry.Id);

            // Thrown as TemporaryException, so the deletion can be tried again once the lock is
            // gone.
            if (TestFileLockMultiple.IsAnyChildEntryLockedForMoveOrRename(collectionEntry))
                throw new TemporaryException("A file within collection " + collectionEntry.LogName + " is currently locked.");

            // The shared-folder rescue and the folder delete use the same transactional
            // persistence, so they are committed or rolled back together.
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token) =>
                {
                    var tenant = await registryPersistence.LoadTenantForUserAsync(userId, token);
                    // A Synced tenant gets the updated shared folders added; otherwise synced
                    // folders under the collection's path are moved to the tenant.
                    if (tenant.Status.HasFlag(RegistryStatus.Synced))
                    {
                        await _folderSyncResource.AddUpdatedSharedFoldersToTenantAsync(registryPersistence, tenant, token);    
                    }
                    else
                    {
                        await _folderSyncResource.MoveSyncedFoldersToTenantAsync(registryPersistence,
                            collectionEntry.FilePath,
                            collectionEntry.CollectionId, tenant, token);
                    }
                    // Must run after the rescue above, or the shared folders would be deleted with
                    // the collection.
                    await _fileSystemResource.DeleteFolderAsync(registryPersistence, collectionEntry, token);
                },
                cToken);

            // Checked after the transaction, so the entry just deleted no longer counts as Synced.
            if (!await IsStillSyncingAsync(userId, cToken))
            {
                await _dbExecutor.ExecuteAsync<IUserPersistence>(
                    (userPersistence, token) => _userSyncResource.UnSyncUserAsync(userPersistence, userId, token),
                    cToken);
            }
        }

        /// <summary>
        /// Deletes the collection folder unless some documents or folders are to be kept, in which
        /// case the local change is reverted instead.
        /// </summary>
        public async Task DeleteCollectionAsync(RegistryEntry collectionEntry, string userId, ISet<string> skipDocuments = null, ISet<string> skipFolders = null,
            CancellationToken cToken = default)
        {
            TaskManagementUtil.CancelRegistryId(collectionEntry.Id);

            // Uses the delete lock test rather than the move-or-rename test used by the
            // lost-and-found variant.
            if (TestFileLockMultiple.IsAnyChildEntryLockedForDelete(collectionEntry))
                throw new TemporaryException("Collection '" + collectionEntry.LogName +
                                             "' cannot be deleted as one or more files inside the collection are currently locked.");

            // Because && binds tighter than ||, either set being non-null and non-empty triggers
            // the revert. For example, an empty skipDocuments with skipFolders holding one id
            // still reverts.
            if (skipDocuments is not null && skipDocuments.Any() || skipFolders is not null && skipFolders.Any())
            {
                //folder is not completly removed, for example when "Move (TorneTor) to ..." has been selected
                await _collectionRevertDelete.RevertChangeAsync(collectionEntry, errorCode: null, cToken: cToken);
                // Returning here also skips the unsync check below, because the collection stays.
                return;
            }
            else
            {
                await _fileSystemResource.DeleteFolderAsync(collectionEntry, cToken);
            }

            // Once the user has no Synced entries left, the user is unsynced in its own database
            // call.
            if (!await IsStillSyncingAsync(userId, cToken))
            {
                await _dbExecutor.ExecuteAsync<IUserPersistence>(
                    (userPersistence, token) => _userSyncResource.UnSyncUserAsync(userPersistence, userId, token),
                    cToken);
            }
        }

        /// <summary>
        /// True while at least one backend id with status Synced remains for the user; an empty
        /// result means nothing of the user is still synced.
        /// </summary>
        private async Task<bool> IsStillSyncingAsync(string userId, CancellationToken cToken)
        {
            return (await _registryPersistence.LoadBackendIdsByUserIdAndStatusAsync(userId, RegistryStatus.Synced, cToken)).Any();
        }

        /// <summary>
        /// Opens every affected document with delete access. The returned collection is owned by
        /// the caller, which must dispose it; a partial failure throws TemporaryException.
        /// </summary>
        private async Task<OpLockCollection> TryGetOpLocksOnLocalCollection(RegistryEntry tenantEntry, Collection collection, CancellationToken cToken)
        {
            var opLocks = await OpLockCollection.CreateAsync(await GetDocumentsAffectedByNewCollectionShareAsync(tenantEntry, collection, cToken)
                , Vanara.PInvoke.CldApi.CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_DELETE_ACCESS, cToken);
            if (opLocks.LockFailed)
            {
                throw new TemporaryException("Could not obtain handles for all affected files");
            }

            return opLocks;
        }

        /// <summary>
        /// For each shared folder the server lists for this collection, the Synced documents stored
        /// under the tenant path joined with the folder's clean name are collected. For example,
        /// tenant path T and folder Reports query T\Reports. With no shared folders, the result is
        /// empty.
        /// </summary>
        private async Task<IEnumerable<string>> GetDocumentsAffectedByNewCollectionShareAsync(RegistryEntry tenant, Collection collection, CancellationToken cToken)
        {
            var sharedFolders =
                await _folderSyncResource.GetSharedFoldersOfCollectionFromServerAsync(tenant, collection.Id, cToken);
            var result = new List<string>();
            foreach (var f in sharedFolders)
            {
                var cleanName = f.CleanName();
                result.AddRange(
                    await _registryPersistence.LoadFilePathsByStatusAsync(Path.Combine(tenant.FilePath, cleanName), RegistryStatus.Synced, cToken, RegistryType.Document));
            }

            return result;
        }
    }
}
