/*
 * Syncs backend folders into the local registry and Cloud Files placeholders, and moves shared
 * top-level folders under a tenant entry when sharing changes. A single folder goes from the REST
 * fetch, through the name and hidden-location checks, to a registry entry created in one DB
 * executor call. It then gets a placeholder marked in sync, pin propagation and a shell status
 * refresh. Share-list changes come from diffing the tenant's locally recorded shared folder ids
 * against the server's topmost shared folders. Folders that are no longer shared are reparented in
 * the registry inside a transaction, then moved on disk after the caller's file locks are
 * released. Locked files or pending child changes raise TemporaryException so the caller can
 * retry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Folder;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils;
using log4net;
using Ninject;
using Vanara.PInvoke;

namespace TorneTor.Resource.Folders
{
    /// <summary>
    /// Holds no per-call state of its own; every field is an injected collaborator, so all data
    /// flows through method parameters and the persistence layer.
    /// </summary>
    public class FolderSyncResource : IFolderSyncResource
    {
        private static readonly ILog _logger = log4net.LogManager.GetLogger(typeof(FolderSyncResource));

        private readonly IFoldersRestClient _foldersRestClient;

        private readonly IFolderRestClient _folderRestClient;

        private readonly ICollectionsRestClient _collectionsRestClient;

        /// <summary>
        /// Used for registry-level folder moves and deletes, both with a caller-supplied
        /// persistence and with its own.
        /// </summary>
        private readonly FileSystemResource _fileSystemResource;

        /// <summary>
        /// Used directly for reads and writes outside any transaction; methods that take an
        /// IRegistryPersistence parameter use that instance instead, so their work joins the
        /// caller's unit of work.
        /// </summary>
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;

        private readonly ISyncCustomShellStatusService _syncStatusResource;

        /// <summary>
        /// Supplies scoped persistence instances, either for a single call (InvokeAsync) or for a
        /// transaction (TransactionalAsync).
        /// </summary>
        private readonly IDbExecutor _dbExecutor;

        private readonly IPlaceholderResource _placeholderResource;

        private readonly ISyncResource _syncUtils;
        private readonly IFileUtils _fileUtils;
        private readonly IPlaceholderUtils _placeholderUtils;

        private readonly IDirectoryPinResource _directoryPinResource;

        private readonly IRegistryEntryResource _registryEntryResource;

        /// <summary>
        /// Ninject calls this constructor; each dependency is stored unchanged and none is
        /// validated for null here.
        /// </summary>
        [Inject]
        public FolderSyncResource(
            IFoldersRestClient foldersRestClient,
            IFolderRestClient folderRestClient,
            ICollectionsRestClient collectionsRestClient,
            FileSystemResource fileSystemResource,
            IRegistryPersistence registryPersistence,
            IRegistryPersistenceResource registryPersistenceResource,
            ISyncCustomShellStatusService syncStatusResource,
            IDbExecutor dbExecutor,
            IPlaceholderResource placeholderResource,
            ISyncResource syncUtils,
            IFileUtils fileUtils,
            IDirectoryPinResource directoryPinResource,
            IRegistryEntryResource registryEntryResource, 
            IPlaceholderUtils placeholderUtils)
        {
            _foldersRestClient = foldersRestClient;
            _folderRestClient = folderRestClient;
            _collectionsRestClient = collectionsRestClient;
            _fileSystemResource = fileSystemResource;
            _registryPersistence = registryPersistence;
            _registryPersistenceResource = registryPersistenceResource;
            _syncStatusResource = syncStatusResource;
            _dbExecutor = dbExecutor;
            _placeholderResource = placeholderResource;
            _syncUtils = syncUtils;
            _fileUtils = fileUtils;
            _directoryPinResource = directoryPinResource;
            _registryEntryResource = registryEntryResource;
            _placeholderUtils = placeholderUtils;
        }

        /// <summary>
        /// Fetches the folder with the default fields plus its top-level path; a null answer from
        /// the REST client ends the sync with a null result, otherwise the Folder overload does the
        /// work.
        /// </summary>
        public async Task<RegistryEntry> SyncFolderAsync(string userId, string folderId, string parentRegistryId, CancellationToken cToken)
        {
            var folder = await _folderRestClient.GetFolderAsync(userId, folderId,
                FolderFields.GetDefaultWith(FolderOptionalFields.TopLevelPath), cToken);
            if (folder == null)
            {
                _logger.Warn($"Cannot sync folder '{folderId}' for user '{userId}'. It could not be fetched from the backend.");
                return null;
            }

            return await SyncFolderAsync(folder, parentRegistryId, cToken);
        }

        /// <inheritdoc />
        public async Task<RegistryEntry> SyncFolderAsync(Folder folder, string parentRegistryId, CancellationToken cToken)
        {
            // The guards run in a fixed order (name validity, hidden location, entry creation);
            // each failure returns null, which callers such as CreateOrConnectFolderAsync pass on
            // as "nothing created".
            if (!folder.CanBeSynced())
            {
                _logger.Warn($"Folder {folder.LogName} won't be synced. Its name is likely invalid.");
                return null;
            }

            if (await ShouldSkipHiddenFolderAsync(folder.Id, parentRegistryId, cToken))
            {
                _logger.Debug($"Folder {folder.LogName} won't be synced. The folder or its tenant is hidden.");
                return null;
            }

            // Null here only means the parent entry is missing; an entry that already exists under
            // this parent with the same backend id comes back and still goes through placeholder
            // conversion and pinning.
            var registryEntry = await CreateFolderRegistryEntryAsync(folder, parentRegistryId, cToken);
            if (registryEntry == null)
            {
                return null;
            }

            // The placeholder must exist on disk before the pin step, so there is a directory to
            // pin; the mark-in-sync flag keeps the platform from treating the new directory as
            // pending.
            await _placeholderResource.CreateOrConvertPlaceholderForEntryAsync(registryEntry,
                CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC, cToken);

            await _directoryPinResource.CheckDirectoryParentPinnedAndPinAsync(registryEntry, cToken);

            // The overlay refresh comes last so the shell sees the entry only after its
            // placeholder and pin state are final.
            _syncStatusResource.UpdateSyncStatusById(registryEntry.Id);

            return registryEntry;
        }

        /// <summary>
        /// The folder's own hidden flag is checked first. Only when the parent entry is a tenant is
        /// the tenant's backend id also checked. A parent that cannot be loaded counts as not
        /// hidden. Example: a visible folder under an ordinary folder returns false after one
        /// query, without the second hidden lookup.
        /// </summary>
        private async Task<bool> ShouldSkipHiddenFolderAsync(string folderBackendId, string parentRegistryId, CancellationToken cToken)
        {
            bool isFolderHidden = await _dbExecutor.InvokeAsync<IHiddenLocationPersistence, bool>((p, token) => p.IsLocationHiddenAsync(folderBackendId, token), cToken);
            if (isFolderHidden)
            {
                return true;
            }

            var parentEntry = await _registryPersistence.LoadByIdAsync(parentRegistryId, cToken);
            if (parentEntry?.FileType == RegistryType.TENANT)
            {
                return await _dbExecutor.InvokeAsync<IHiddenLocationPersistence, bool>((p, token) => p.IsLocationHiddenAsync(parentEntry.BackendId, token), cToken);
            }

            return false;
        }

        /// <summary>
        /// Only folders with no local folder entry for their Id are created under the tenant;
        /// folders that already exist anywhere are left where they are. Cancellation is checked
        /// between folders, so folders created before a cancellation stay created.
        /// </summary>
        public async Task AddNewlyVisibleTopLevelFoldersAsync(RegistryEntry tenantEntry, IEnumerable<Folder> sharedTopLevelFolders, CancellationToken cToken)
        {
            foreach (var folder in sharedTopLevelFolders)
            {
                cToken.ThrowIfCancellationRequested();
                var existingFolder = await _registryPersistence.LoadFolderByIdAsync(folder.Id, cToken);
                if (existingFolder == null)
                {
                    await CreateFolderLocallyAsync(tenantEntry, folder, cToken);
                }
            }
        }

        /// <summary>
        /// Removes locally synced top-level folders that are no longer visible in the share list,
        /// e.g. the folder or collection has been unshared, the collection was left,
        /// or the tenant no longer has access.
        /// </summary>
        public async Task RemoveNoLongerVisibleTopLevelFoldersAsync(RegistryEntry tenantEntry, HashSet<string> sharedTopLevelFolderIds, CancellationToken cToken)
        {
            // Only direct folder children of the tenant are considered, which are the locally
            // synced top-level folders.
            var topLevelFolders = await _registryPersistence.LoadByParentIdAsync(tenantEntry.Id, RegistryType.Folder, cToken);
            // Entries without a backend id are never candidates. Example: tenant children with
            // backend ids A and B and a share set {A} yield only B.
            var foldersToRemove = topLevelFolders
                .Where(e => e.BackendId != null && !sharedTopLevelFolderIds.Contains(e.BackendId))
                .ToList();

            foreach (var folder in foldersToRemove)
            {
                // Folders inside a synced collection must not be removed on share list sync,
                // otherwise the check is always run before the collection entry is created,
                // which would cause the collection to never be added.
                if (folder.CollectionId != null)
                {
                    continue;
                }

                // Each removal runs in its own transaction, so one failing folder does not roll
                // back folders removed earlier in the loop.
                await RemoveNoLongerVisibleFolderAsync(folder, cToken);
            }
        }

        /// <summary>
        /// Locks, with delete access, every document that sits directly inside a local shared
        /// folder that is about to move; if any handle cannot be taken, a TemporaryException aborts
        /// before the registry is touched. The locks are released inside
        /// HandleNewParentAvailableForCloudViewAsync just before the disk move, and the lock
        /// collection is disposed when the using block ends.
        /// </summary>
        public async Task<RegistryEntry> CreateFolderLocallyAsync(RegistryEntry tenantEntry, Folder folder,
            CancellationToken cToken)
        {
            RegistryEntry newFolderEntry;

            // This lock set and the later move both derive their folder list from
            // GetSharedFoldersToRemoveAsync, so the locked documents match the moved folders as
            // long as the server answer is the same for both calls.
            using (var fileLocks = await OpLockCollection.CreateAsync(
                       await GetDocumentsAffectedByNewFolderShareAsync(tenantEntry, cToken),
                       CldApi.CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_DELETE_ACCESS, cToken))
            {
                if (fileLocks.LockFailed)
                {
                    _logger.DebugFormat("CreateFolderLocally: Wasn't able to obtain all required file handles.");
                    throw new TemporaryException("Could not obtain handles for all affected files");
                }

                // Creation or connection happens while the locks are still held, so the new folder
                // exists in the registry before any existing shared folder is reparented below it.
                newFolderEntry = await CreateOrConnectFolderAsync(folder, tenantEntry.Id, cToken);
                await HandleNewParentAvailableForCloudViewAsync(tenantEntry, folder.Collection, fileLocks, cToken);
            }

            // The status only gets Synced when the tenant is hydrated. If
            // the folder could not be created (null), it is skipped.
            if (newFolderEntry != null && tenantEntry.IsHydrated)
            {
                await _registryPersistence.UpdateStatusByIdAsync(newFolderEntry.Id, RegistryStatus.NONE,
                    RegistryStatus.Synced, cToken);
            }

            return newFolderEntry;
        }


        /// <summary>
        /// Decision by the type of the matched entry: a folder is connected and returned; no match
        /// or a document leads to creating a new folder, which can return null; any other type is
        /// returned unchanged without creating anything.
        /// </summary>
        public async Task<RegistryEntry> CreateOrConnectFolderAsync(Folder folder, string parentId, CancellationToken cToken)
        {
            var existingEntry = await GetRegistryEntryForFolderAsync(folder, parentId, cToken);
            var existingType = existingEntry?.FileType;

            if (existingType?.IsFolder() ?? false)
            {
                await ConnectLocalFolderAsync(existingEntry, folder, cToken);
                return existingEntry;
            }

            if (existingType == null || (existingType?.IsDocument() ?? false))
            {
                return await CreateLocalFolderAsync(folder, parentId, cToken);
            }

            return existingEntry;
        }

        private async Task ConnectLocalFolderAsync(RegistryEntry existingLocalFolder, Folder remoteFolder, CancellationToken cToken)
        {
            // Comparing backend ids separates a name-only match, or an entry tied to another
            // backend folder, from an entry that already points at this folder.
            if (existingLocalFolder.BackendId != remoteFolder.Id)
            {
                // we are already connected, but the folders are different
                // -> this can happen, when a disconnected subtree gets shared
                // -> we need to handle this case to avoid doubly synced folders
                await ConnectLocalFolderWithBackendAsync(existingLocalFolder, remoteFolder, cToken);
                return;
            }

            // Same backend id and an existing backend connection means the entry is already fully
            // linked, so nothing is written.
            if (existingLocalFolder.HasBackendConnection)
            {
                _logger.Debug($"Folder {existingLocalFolder.LogName} already exists locally");
                return;
            }

            // Reached only when the backend ids already match but HasBackendConnection is false.
            // The entry is saved once by ConnectLocalFolderWithBackendAsync and saved again with
            // the METADATA change flag added.
            _logger.WarnFormat($"Folder {existingLocalFolder.LogName} already exists with the same name but un-synced locally. Will use the folders backendId for the local folder.");
            await ConnectLocalFolderWithBackendAsync(existingLocalFolder, remoteFolder, cToken);
            // OR-ing keeps any change flags already set on the entry.
            existingLocalFolder.ChangeType |= RegistryChangeType.METADATA;
            await _registryPersistence.UpdateEntryAsync(existingLocalFolder, cToken);
        }

        private async Task<RegistryEntry> CreateLocalFolderAsync(Folder remoteFolder, string parentId, CancellationToken cToken)
        {
            // Any folder entry with this backend id anywhere in the registry blocks creation and
            // returns null, so the same backend folder never gets a second local copy under
            // another parent.
            if (await _registryPersistence.BackendIdExistsAsync(remoteFolder.Id, new List<RegistryType>() { RegistryType.Folder }, cToken))
            {
                _logger.WarnFormat("Folder '{0}' cannot be created below parent '{1}' as it already exists in a different collection", remoteFolder.Id, parentId);
                return null;
            }

            return await SyncFolderAsync(remoteFolder, parentId, cToken);
        }

        private async Task ConnectLocalFolderWithBackendAsync(RegistryEntry registryEntry,
            Folder folder, CancellationToken cToken)
        {
            // Mutates the given entry in place. The sync status is refreshed only when the
            // persistence layer reports that the update succeeded.
            registryEntry.BackendId = folder.Id;
            if (await _registryPersistence.UpdateEntryAsync(registryEntry, cToken))
            {
                _syncStatusResource.UpdateSyncStatusById(registryEntry.Id);
            }
        }

        private async Task<RegistryEntry> GetRegistryEntryForFolderAsync(Folder folder, string parentId, CancellationToken cToken)
        {
            // The backend id lookup wins; the fallback matches only an un-synced entry with the
            // folder's clean name under the same parent, so it cannot steal an entry already
            // linked to another backend folder.
            var existingFolder = await _registryPersistence.LoadFirstByBackendIdAsync(folder.Id, cToken) ??
                                 // if it doesn't exist, maybe the folder was renamed in the meantime?
                                 // -> search by other unique property: parentId and same docname (cleanName)
                                 // this means we can rename the folder afterwards,
                                 // but it is still connected to the backend
                                 // and the next remote change can't break the sync
                                 await _registryPersistence.LoadFirstUnSyncedByNameAndParentIdAsync(folder.CleanName(), parentId, cToken);
            return existingFolder;
        }

        /// <summary>
        /// The parent lookup, the duplicate check and the creation share the same persistence
        /// instances from one executor call. A missing parent gives null. An entry with this
        /// backend id under this parent is returned as is, so syncing the same folder twice yields
        /// the same entry.
        /// </summary>
        private Task<RegistryEntry> CreateFolderRegistryEntryAsync(Folder folder, string parentId, CancellationToken cToken)
        {
            return _dbExecutor.InvokeAsync<IRegistryPersistence, IUserGroupPersistence, RegistryEntry>(async (registryPersistence, userGroupPersistence, token) =>
            {
                var parentEntry = await registryPersistence.LoadByIdAsync(parentId, token);
                if (parentEntry == null)
                {
                    _logger.WarnFormat("Parent entry with id '{0}' not found. Cannot create folder '{1}'.", parentId, Obfuscator.Path(folder.CleanName()));
                    return null;
                }

                var existing = await registryPersistence.LoadByBackendIdAndParentIdAsync(folder.Id, parentId, token);
                if (existing != null)
                {
                    _logger.Warn($"Entry with backend id '{existing.BackendId}' already exists under parent '{parentId}'.");
                    return existing;
                }

                return await _registryPersistenceResource.CreateFolderEntryAsync(registryPersistence,
                    userGroupPersistence, folder, parentEntry, token);
            }, cToken);
        }

        /// <summary>
        /// Returns the documents that are children of a shared folder,
        /// whose parent will change, to obtain file locks.
        /// As a shared folder's parent will not change, the shared folder itself will not post file notifications.
        /// </summary>
        private async Task<IEnumerable<string>> GetDocumentsAffectedByNewFolderShareAsync(RegistryEntry tenant, CancellationToken cToken)
        {
            // Pipeline: backend ids of shared folders to remove, then every registry entry with
            // each id, then each entry's direct Document children, then their full on-disk paths.
            // Null entries are dropped, and the result is empty when the tenant has no locally
            // recorded shared folders.
            return (await (await GetSharedFoldersToRemoveAsync(tenant, cToken))
                .SelectManyAsync(folderBackendId => _registryPersistence.LoadByBackendIdAsync(folderBackendId, cToken))
                .SelectManyAsync(folderEntry =>
                    _registryPersistence.LoadByParentIdAsync(folderEntry.Id, RegistryType.Document, cToken)))
                .Where(entry => entry != null).Select(entry => DataPathUtils.GetFullPath(entry.FilePath));
        }

        /// <summary>
        /// Uses the passed persistence for lookups, status updates and moves, so inside
        /// RemoveNoLongerVisibleFolderAsync they join that transaction. Each server top-level
        /// shared folder not yet recorded locally as shared is moved under the tenant if it has an
        /// entry, or synced as a new folder otherwise.
        /// </summary>
        public async Task AddUpdatedSharedFoldersToTenantAsync(IRegistryPersistence registryPersistence, RegistryEntry tenantEntry, CancellationToken cToken)
        {
            foreach (var sharedFolder in await GetSharedFoldersToAddAsync(registryPersistence, tenantEntry, cToken))
            {
                var folderEntry = await registryPersistence.LoadFirstByBackendIdAsync(sharedFolder.Id, cToken);
                if (folderEntry != null)
                {
                    // an entry already exists -> move it so that only the parent id changes
                    // in the configuration, so that the entries are updated properly
                    await _fileSystemResource.MoveFolderAsync(registryPersistence, folderEntry, tenantEntry.Id,
                        sharedFolder.CleanName(), cToken);
                }
                else
                {
                    // there is no folder entry yet -> create it
                    folderEntry = await SyncFolderAsync(sharedFolder, tenantEntry.Id, cToken);
                }

                // A dehydrated folder under a hydrated tenant gets Synced.
                if (folderEntry != null && tenantEntry.IsHydrated && !folderEntry.IsHydrated)
                {
                    await registryPersistence.UpdateStatusByIdAsync(folderEntry.Id, RegistryStatus.NONE,
                        RegistryStatus.Synced, cToken);
                }
            }
        }

        /// <summary>
        /// ToImmutableList materializes the deferred Where once, so the count check and later uses
        /// do not re-enumerate it.
        /// </summary>
        public async Task HandleNewParentAvailableForCloudViewAsync(RegistryEntry tenantEntry, string collectionId, OpLockCollection fileHandles,
            CancellationToken cToken)
        {
            IReadOnlyList<string> syncedFolders = (await GetSharedFoldersToRemoveAsync(tenantEntry, cToken)).ToImmutableList();
            if (syncedFolders.Count == 0)
            {
                // nothing to do
                return;
            }

            await UpdateParentsForFolderIdsAsync(tenantEntry, collectionId, syncedFolders, fileHandles, cToken);
        }

        /// <summary>
        /// Server-minus-local diff. Example: server top-level shared {A, B} and locally recorded
        /// {A} give B.
        /// </summary>
        private async Task<IEnumerable<Folder>> GetSharedFoldersToAddAsync(IRegistryPersistence registryPersistence, RegistryEntry tenantEntry, CancellationToken cToken)
        {
            var localSharedFolderIds =
                new HashSet<string>(await registryPersistence.GetSharedFolderBackendIdsAsync(tenantEntry.BackendId, cToken));
            return await GetTopLevelSharedFoldersOnServerAsync(tenantEntry, cToken).WhereAsync(f => !localSharedFolderIds.Contains(f.Id));
        }

        /// <summary>
        /// Local-minus-server diff, skipping the server call when nothing is recorded locally.
        /// Example: local {A, C} and server {A, B} give C. The result is a lazy Where over an
        /// in-memory set, so enumerating it again does not query the server again.
        /// </summary>
        private async Task<IEnumerable<string>> GetSharedFoldersToRemoveAsync(RegistryEntry tenantEntry, CancellationToken cToken)
        {
            var localSharedFolderIds = await _registryPersistence.GetSharedFolderBackendIdsAsync(tenantEntry.BackendId, cToken);
            if (!localSharedFolderIds.Any())
            {
                return Array.Empty<string>();
            }

            var effectiveSharedFolderIds = new HashSet<string>(await GetTopLevelSharedFoldersOnServerAsync(tenantEntry, cToken).SelectAsync(f => f.Id));
            return localSharedFolderIds.Where(f => !effectiveSharedFolderIds.Contains(f));
        }

        /// <summary>
        /// Gets all shared folders of a given collection
        /// </summary>
        public async Task<IEnumerable<IFolderBaseData>> GetSharedFoldersOfCollectionFromServerAsync(RegistryEntry tenantEntry, string collectionId, CancellationToken cToken)
        {
            return await _foldersRestClient.GetFoldersAsync(
                FolderFetchParams.SharedInCollectionWithSharings(tenantEntry.UserId, collectionId), cToken);
        }

        /// <summary>
        /// The false argument is passed straight to the collections client. A folder is kept when
        /// it has no collection, or when its collection is not among the returned ids.
        /// </summary>
        public async Task<IEnumerable<Folder>> GetTopLevelSharedFoldersOnServerAsync(RegistryEntry tenantEntry, CancellationToken cToken)
        {
            var joinedOrOwnedCollectionIds = new HashSet<string>(
                await _collectionsRestClient.GetCollectionIdsAsync(tenantEntry.UserId, false, cToken));
            return (await _foldersRestClient.GetFoldersAsync(
                    FolderFetchParams.TopmostSharedWithSharings(tenantEntry.UserId), cToken))
                .Where(f => IsVisibleViaCollection(f, joinedOrOwnedCollectionIds));
        }

        /// <summary>
        /// Searches the parent folder's children when the parent is a folder with a real backend id
        /// (not null and not the literal "none"); otherwise it searches the whole collection. The
        /// first folder whose clean name equals the entry's file name, ignoring case, is returned,
        /// or null if none matches.
        /// </summary>
        public virtual async Task<Folder> GetRemoteFolderForEntry(RegistryEntry entry,
            RegistryEntry parentEntry, CancellationToken cToken)
        {
            string parentFolderId = GetFolderBackendId(parentEntry);
            var matchingRemoteFolders =
                parentFolderId != null && parentFolderId != "none"
                    ? await _foldersRestClient.GetFoldersAsync(
                        FolderFetchParams.AllInFolder(entry.UserId, parentFolderId), cToken)
                    : await _foldersRestClient.GetFoldersAsync(
                        FolderFetchParams.AllInCollection(entry.UserId, entry.CollectionId), cToken);

            return matchingRemoteFolders.FirstOrDefault(folder =>
                string.Equals(folder.CleanName(), entry.FileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null for a null entry or any non-folder type, such as a tenant or document,
        /// which sends GetRemoteFolderForEntry to the collection-wide query.
        /// </summary>
        public string GetFolderBackendId(RegistryEntry folderEntry)
        {
            return folderEntry == null || !folderEntry.FileType.IsFolder() ? null : folderEntry.BackendId;
        }

        /// <summary>
        /// Example: a folder in collection "c1" with joined ids {"c1"} gives false; a folder with a
        /// null collection always gives true.
        /// </summary>
        private static bool IsVisibleViaCollection(Folder f, IEnumerable<string> joinedOrOwnedCollectionIds)
        {
            return f.Collection == null || !joinedOrOwnedCollectionIds.Contains(f.Collection);
        }

        /// <summary>
        /// For each shared folder the sequence is: record its old on-disk path, check for a locked
        /// naming conflict, move the registry entries in a transaction, read the pin state, move
        /// the directory on disk, refresh overlays, and then de-uniquify the conflict partner.
        /// </summary>
        private async Task UpdateParentsForFolderIdsAsync(RegistryEntry tenantEntry, string collectionId, IReadOnlyList<string> syncedFolders,
            OpLockCollection fileHandles, CancellationToken cToken)
        {
            if (syncedFolders.Count == 0)
            {
                return;
            }

            // Fetching with paths lets the parent chain of each folder be rebuilt, and the parent
            // folders and collections below are looked up once for the whole batch.
            var foldersWithPath = await _foldersRestClient.GetFoldersAsync(
                FolderFetchParams.ByIdWithSharingsAndPathInCollection(tenantEntry.UserId, collectionId, syncedFolders), cToken);

            var requiredParentFolders = await GetAllParentFoldersAsync(tenantEntry.UserId, foldersWithPath, cToken);

            var requiredCollections = await GetAllCollectionsForFolders(tenantEntry.UserId, foldersWithPath, cToken);

            // prepare special case: directory rename -> directory from other folder unshared/ removed -> directory shared again
            // -> difficult circular dependency
            // -> unlock everything, move the folders again and hopefully update the registry too
            foreach (var sharedFolder in foldersWithPath)
            {
                _logger.DebugFormat("UpdateParentsForFolderIds: Handling sharedFolder '{0}'",
                    Obfuscator.Path(sharedFolder.CleanName()));

                // Loaded before the registry move, so the source path reflects the folder's old
                // place directly under the tenant directory.
                var sourceRegistryEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
                    async (p, token) => (await p.LoadByBackendIdAsync(sharedFolder.Id, token)).FirstOrDefault(), cToken);
                var sourcePath = Path.Combine(DataPathUtils.GetFullPath(tenantEntry.FilePath), sourceRegistryEntry.DisplayName);
                // check if we would rename an entry due to the sync
                var conflictPartner = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
                    (p, token) => _registryPersistenceResource.FindNameConflictingSiblingEntryAsync(p,
                        sourceRegistryEntry, token), cToken);
                if (TestFileLock.IsEntryLockedForMoveOrRename(conflictPartner))
                {
                    throw new TemporaryException(
                        $"Cannot move folder on share change as it has an ongoing naming conflict with {conflictPartner} and the partner cannot be renamed because it is locked.");
                }

                IEnumerable<string> updateIconOverlaysForEntries = null;
                // The transaction moves every folder in foldersWithPath, not just the current one.
                // In later iterations the entries already sit under their target parent, so the
                // parent-id check skips them and returns no new overlay ids.
                await _dbExecutor.TransactionalAsync<IRegistryPersistence, IUserGroupPersistence>(
                    async (registryPersistence, userGroupPersistence, token) =>
                    {
                        updateIconOverlaysForEntries = await MoveSharedFoldersToNewParentsAsync(tenantEntry,
                            registryPersistence, userGroupPersistence, foldersWithPath,
                            requiredParentFolders, requiredCollections, token);
                    }, cToken);
                bool isMovedDirectoryPinned = false;
                // The pin state is read from the old directory before the move, because that
                // directory is deleted afterwards and the destination placeholder is created anew.
                if (Placeholder.IsPlaceholder(sourcePath))
                {
                    Placeholder placeholder = Placeholder.FromEntry(sourcePath);
                    isMovedDirectoryPinned = placeholder.IsPinned;
                }
                // Reloaded after the transaction so the file path reflects the new parent; the
                // destination is that parent directory plus the display name.
                var targetRegistryEntry =
                    (await _registryPersistence.LoadByBackendIdAsync(sharedFolder.Id, cToken)).First();
                var destinationPath =
                    Path.Combine(Path.GetDirectoryName(targetRegistryEntry.FilePath), targetRegistryEntry.DisplayName);

                try
                {
                    // Releasing the locks here is what allows the locked documents to be moved.
                    // After the first iteration the remaining folders are moved without locks, and
                    // a null handle collection is skipped.
                    fileHandles?.ReleaseAllLocks();
                    await MoveDirectoryRobustlyAsync(sourcePath, destinationPath, isMovedDirectoryPinned, cToken);
                }
                catch (IOException e)
                {
                    // The registry transaction has already completed at this point; the exception
                    // is logged and passed on unchanged.
                    _logger.Error("Moving Directory not (fully) possible. This should not happen and is very unlikely.",
                        e);
                    throw;
                }

                // Overlays are refreshed for the new parent entries collected during the registry
                // move, now that the files are in place.
                _syncStatusResource.UpdateSyncStatusByIds(updateIconOverlaysForEntries);

                if (conflictPartner != null)
                {
                    await _registryPersistenceResource.DeUniquifyEntryAsync(_registryPersistence, conflictPartner,
                        cToken);
                }
            }
        }

        /// <summary>
        /// Moves a directory tree child by child rather than with one directory move. The
        /// destination placeholder is built from its registry entry, and unregistered children are
        /// moved as raw files or directories. Registered documents are moved with replace, and
        /// registered folders recurse with their own pin state. The emptied source is deleted and
        /// the pin is reapplied on the destination.
        /// </summary>
        private async Task MoveDirectoryRobustlyAsync(string sourcePath, string destinationPath, bool isMovedDirectoryPinned, CancellationToken cToken)
        {
            _logger.DebugFormat("MoveDirectoryRobustly '{0}' -> '{1}'", Obfuscator.Path(sourcePath), Obfuscator.Path(destinationPath));
            // The registry already holds the new location, so the destination path resolves to the
            // moved entry.
            RegistryEntry destinationPlaceholder = await _placeholderResource.GetEntryForPlaceholderAsync(destinationPath, cToken);
            _logger.DebugFormat(
                "MoveDirectoryRobustly Directory {0} does not exist. Creating it.", destinationPlaceholder.LogName);
            await _placeholderResource.CreateOrConvertPlaceholderForEntryAsync(destinationPlaceholder,
                CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC, cToken);

            // A snapshot of the child paths is taken before anything moves, so the loop is not
            // affected by the source directory changing underneath it.
            string[] childrenPaths = Directory.GetFileSystemEntries(sourcePath);

            foreach (string childPath in childrenPaths)
            {
                RegistryEntry child = await _placeholderResource.GetEntryForPlaceholderAsync(childPath, cToken);

                // No registry entry for the path means the child was never synced; it is moved by
                // path without any placeholder handling.
                if (child == null)
                {
                    MoveUnsyncedFolderChild(childPath, destinationPath);
                }
                else
                {
                    await MoveSyncedFolderChildAsync(child, sourcePath, destinationPath, cToken);
                }
            }

            _logger.DebugFormat("MoveDirectoryRobustly Deleting Directory {0}", sourcePath);

            // Deletion runs only after every child has been moved out of the source directory.
            _fileUtils.DeleteDirectory(sourcePath.EnsureIsAbsolutePath(), false, cToken);
            // Pinning is reapplied only when the source directory was a pinned placeholder.
            if (isMovedDirectoryPinned)
            {
                var destinationPlaceholderForPin = Placeholder.FromEntry(destinationPath);
                _placeholderUtils.PinPlaceholder(destinationPlaceholderForPin);
            }
        }

        /// <summary>
        /// Walks each folder's server path in order. The closest known parent advances through the
        /// leading ids that exist locally, and each missing parent after them is created under the
        /// previous one. Example: path [P1, P2, P3] with only P1 local creates P2 under P1 and P3
        /// under P2, then moves the folder under P3. If P3 already existed, P2 is created and P3's
        /// entry becomes the folder to move, under P2.
        /// </summary>
        private async Task<IEnumerable<string>> MoveSharedFoldersToNewParentsAsync(RegistryEntry tenantEntry,
            IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence,
            IEnumerable<Folder> foldersWithPath,
            Dictionary<string, Folder> requiredParentFolders, Dictionary<string, Rest.Clients.Collections.Collection> requiredCollections, CancellationToken cToken)
        {
            List<string> updateIconOverlaysForEntries = new List<string>();
            foreach (var folderOnServer in foldersWithPath)
            {
                // Server folders with no local entry are skipped entirely; there is nothing to
                // move.
                var entry = await registryPersistence.LoadFolderByIdAsync(folderOnServer.Id, cToken);
                if (entry != null)
                {
                    var folderToMove = entry;

                    // this is the closest known parent, as of now, this can also be the top-level one
                    var closestKnownParent = await _syncUtils.GetOrCreateSyncRootEntryAsync(
                        registryPersistence, userGroupPersistence, requiredCollections, tenantEntry,
                        folderOnServer, cToken);

                    if (folderOnServer.Path != null && folderOnServer.Path.Any())
                    {
                        var existingParents = new HashSet<string>();

                        // first get all existing parents until the closest missing one
                        foreach (var parentFolderId in folderOnServer.Path)
                        {
                            var existingFolder = await registryPersistence.LoadFolderByIdAsync(parentFolderId, cToken);
                            if (existingFolder == null)
                            {
                                break;
                            }

                            existingParents.Add(parentFolderId);
                            closestKnownParent = existingFolder;
                        }

                        // with the remaining ones handle the missing ones, starting by the closest existing one
                        foreach (var parentFolderId in folderOnServer.Path.SkipWhile(existingParents.Contains))
                        {
                            var existingFolder = await registryPersistence.LoadFolderByIdAsync(parentFolderId, cToken);
                            if (existingFolder != null)
                            {
                                // this is very bad, as it could create a circular dependency, as the folder is already locked
                                // however, the folder entry is known, so we just do not create it
                                folderToMove = existingFolder;
                                break;
                            }

                            // create new parent
                            _logger.Debug($"Creating parent {closestKnownParent.LogName}");
                            closestKnownParent = await _registryPersistenceResource.CreateFolderEntryAsync(
                                registryPersistence,
                                userGroupPersistence, requiredParentFolders[parentFolderId], closestKnownParent,
                                cToken);
                            // New parent directories are marked in sync and enabled for on-demand
                            // population, so their other contents can be filled in later when the
                            // directory is opened.
                            await _placeholderResource.CreateOrConvertPlaceholderForEntryAsync(closestKnownParent,
                                CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC | CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_ENABLE_ON_DEMAND_POPULATION, cToken);
                        }
                    }

                    // now folderToMove contains the top-level folder that needs to be moved
                    // and closestKnownParent is the location where the folder has to be moved to
                    if (closestKnownParent.Id != folderToMove.ParentId)
                    {
                        await _fileSystemResource.MoveFolderInRegistryAsync(registryPersistence, folderToMove,
                            closestKnownParent, folderOnServer.CleanName(), cToken);

                        // The new parent's id is collected so the overlay refresh runs after the
                        // directory has actually moved on disk.
                        updateIconOverlaysForEntries.Add(closestKnownParent.Id);
                    }
                }
            }

            return updateIconOverlaysForEntries;
        }

        /// <summary>
        /// Moves all synced folders from the rootPath folder and its children to the new tenant location
        /// </summary>
        public async Task MoveSyncedFoldersToTenantAsync(IRegistryPersistence registryPersistence, string rootPath,
            string collectionId, RegistryEntry tenantEntry, CancellationToken cToken)
        {
            // Only the topmost shared folders of this collection are fetched; a null response ends
            // the method without changing status or moving anything.
            var sharedFolders = await _foldersRestClient.GetFoldersAsync(
                FolderFetchParams.TopmostSharedInCollectionWithId(tenantEntry.UserId, collectionId), cToken);
            if (sharedFolders == null)
            {
                return;
            }

            // Each shared folder maps to its first registry entry whose path starts with the given
            // root, and folders with no such entry are dropped.
            IEnumerable<RegistryEntry> folderEntries = await sharedFolders
                .SelectAsync((sharedFolder) =>
                    registryPersistence.LoadFirstByBackendIdAndDirectoryPrefixAsync(sharedFolder.Id, rootPath, cToken))
                .WhereAsync(o => o != null);

            // Every entry under rootPath loses Synced before the folders are
            // moved. The status update for the tenant's children at the end recomputes them.
            await registryPersistence.UpdateStatusByPathAsync(rootPath, RegistryStatus.Synced, RegistryStatus.NONE, cToken);

            foreach (RegistryEntry folderEntry in folderEntries)
            {
                // the root of a collection cannot be dehydrated -> only sync children if the root is hydrated as well
                if (!folderEntry.IsHydrated)
                {
                    await _syncUtils.UnsyncBranchAsync(registryPersistence, folderEntry, cToken);
                }

                // The entry keeps its current file name in the tenant.
                await _fileSystemResource.MoveFolderAsync(registryPersistence, folderEntry, tenantEntry,
                    folderEntry.FileName, cToken);
            }

            // Recomputes status for everything under the tenant after the moves, including the
            // entries that lost Synced above.
            await _syncStatusResource.UpdateSyncStatusForAllChildrenOfAsync(tenantEntry, cToken);
        }

        private async Task<Dictionary<string, Folder>> GetAllParentFoldersAsync(string userId,
            IEnumerable<Folder> foldersWithPath, CancellationToken cToken)
        {
            // Union of all path ids, deduplicated. Example: folder A with path [X, Y] and folder B
            // with path [X] give {X, Y}. When no folder has a path, no REST call is made.
            var parentFolderIds = foldersWithPath.SelectMany(f => f.Path).Distinct();
            if (!parentFolderIds.Any())
            {
                return new Dictionary<string, Folder>();
            }

            var parentFolders =
                await _foldersRestClient.GetFoldersAsync(FolderFetchParams.ByIdWithSharings(userId, parentFolderIds), cToken);
            return parentFolders.ToDictionary(f => f.Id, f => f);
        }

        private async Task<Dictionary<string, Rest.Clients.Collections.Collection>> GetAllCollectionsForFolders(string userId, IEnumerable<IFolderBaseData> folders, CancellationToken cToken)
        {
            // Distinct non-null collection ids; when none remain, no REST call is made.
            var collectionIds = folders
                .Where(f => f.Collection != null)
                .Select(f => f.Collection)
                .Distinct();

            if (!collectionIds.Any())
            {
                return new Dictionary<string, Rest.Clients.Collections.Collection>();
            }

            var collections =
                await _collectionsRestClient.GetCollectionsAsync(userId, collectionIds, false, cToken);
            // Collections that fail SyncUtils.CanBeSynced are left out of the dictionary, so
            // lookups for them find nothing.
            var fullCollections = collections.Where(SyncUtils.CanBeSynced);
            return fullCollections.ToDictionary(c => c.Id, c => c);
        }

        public async Task RemoveNoLongerVisibleFolderAsync(RegistryEntry folder, CancellationToken cToken)
        {
            // The tenant is loaded before the transaction with the injected persistence, and its
            // data is passed into the transactional steps.
            var tenant = await _registryPersistence.LoadTenantForUserAsync(folder.UserId, cToken);
            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (registryPersistence, token) =>
            {
                // All three steps run in one transaction, so a failure leaves the registry
                // unchanged. The folder loses Synced before the tenant's shared folders are
                // re-added, and before it is deleted.
                await registryPersistence.UpdateStatusByIdAsync(folder.Id, RegistryStatus.Synced, RegistryStatus.NONE, token);
                // Re-adding the tenant's shared folders first means a folder inside the removed
                // one that is still shared on its own is moved under the tenant, so the delete
                // that follows does not take it along.
                await AddUpdatedSharedFoldersToTenantAsync(registryPersistence, tenant, token);
                await _fileSystemResource.DeleteFolderAsync(registryPersistence, folder, token);
            }, cToken);
        }

        /// <summary>
        /// Both child paths are built from the display name under the source and destination.
        /// Documents are moved with replace, folders recurse with their own pin state, and any
        /// other registry type is left in place.
        /// </summary>
        private async Task MoveSyncedFolderChildAsync(RegistryEntry child, string sourcePath, string destinationPath, CancellationToken cToken)
        {
            string sourceChildPath = Path.Combine(sourcePath, child.DisplayName);
            string destinationChildPath = Path.Combine(destinationPath, child.DisplayName);

            _logger.DebugFormat("MoveDirectoryRobustly child {0}.", sourceChildPath);

            switch (child.FileType)
            {
                case RegistryType.Document:
                {
                    _logger.DebugFormat("MoveDirectoryRobustly Moving file {0} to {1}.", sourceChildPath, destinationChildPath);
                    _fileUtils.MoveAndReplaceFile(sourceChildPath.EnsureIsAbsolutePath(), destinationChildPath.EnsureIsAbsolutePath());
                    _logger.DebugFormat("MoveDirectoryRobustly Done moving file {0} to {1}",
                        sourceChildPath, destinationChildPath);
                    break;
                }

                case RegistryType.Folder:
                {
                    bool isMovedDirectoryPinned = false;
                    if (Placeholder.IsPlaceholder(sourceChildPath))
                    {
                        Placeholder placeholder = Placeholder.FromEntry(sourceChildPath);
                        isMovedDirectoryPinned = placeholder.IsPinned;
                    }
                    await MoveDirectoryRobustlyAsync(sourceChildPath, destinationChildPath, isMovedDirectoryPinned, cToken);
                    break;
                }
            }
        }

        /// <summary>
        /// The path is checked as a directory first, then as a file; if it is neither, nothing is
        /// moved.
        /// </summary>
        private void MoveUnsyncedFolderChild(string childPath, string destinationDirPath)
        {
            _logger.DebugFormat("MoveDirectoryRobustly unsynced child {0}.", childPath);

            string newChildPath = Path.Combine(destinationDirPath.EnsureIsAbsolutePath(), Path.GetFileName(childPath));

            if (Directory.Exists(childPath))
            {
                _fileUtils.MoveDirectory(childPath, newChildPath);
            }
            else if (File.Exists(childPath))
            {
                _fileUtils.MoveAndReplaceFile(childPath, newChildPath);
            }
        }

        /// <summary>
        /// Does nothing when the entry is null or already sits under the target folder. Otherwise
        /// it fails with a TemporaryException if any child is locked for delete or has a pending
        /// local change. Only then does it delete the folder and refresh the overlay of the old
        /// parent.
        /// </summary>
        public async Task TryDeleteFolderOrThrowIfChanged(IRegistryPersistence registryPersistence, RegistryEntry folderEntry, RegistryEntry targetFolder, CancellationToken cToken)
        {
            if (folderEntry == null)
            {
                _logger.DebugFormat("Folder entry could not be found in the registry. Will ignore timeline event.");
                return;
            }

            // check if the target already exists in the destination folder id
            if (targetFolder != null && targetFolder.Id == folderEntry.ParentId)
            {
                return;
            }

            if (TestFileLockMultiple.IsAnyChildEntryLockedForDelete(folderEntry))
            {
                throw new TemporaryException("Could not get handle on file to delete");
            }
            await ThrowIfAnyChildChanged(registryPersistence, folderEntry, cToken);

            _logger.DebugFormat(
                "Folder {0} already exists in a different parent '{1}'. But the parent either does not exist locally or is awaiting initial sync. Deleting the folder from its previous location.",
                folderEntry.LogName, folderEntry.ParentId);
            await _fileSystemResource.DeleteFolderAsync(folderEntry, cToken);
            _syncStatusResource.UpdateSyncStatusById(folderEntry.ParentId);
        }

        /// <summary>
        /// If any past change is still pending, a deletion will be aborted, probably until the timeline change
        /// will be processed and we can properly check which folder to keep or not.
        /// </summary>
        private async Task ThrowIfAnyChildChanged(IRegistryPersistence registryPersistence, RegistryEntry folderEntry, CancellationToken cToken)
        {
            // All descendants are loaded by file path, and the first one with a pending local
            // change aborts the check; an empty folder passes immediately.
            IEnumerable<RegistryEntry> childEntries =
                await registryPersistence.GetAllChildEntriesAsync(folderEntry.FilePath, cToken);
            foreach (RegistryEntry childEntry in childEntries)
            {
                if (await _registryEntryResource.IsLocalChangeAsync(childEntry, cToken))
                {
                    throw new TemporaryException($"Cannot delete entry {childEntry.LogName} while it has pending local changes.");
                }
            }
        }
    }
}
