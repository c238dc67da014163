using TorneTor.FileSystem.Util;
using TorneTor.Model.Collection;
using TorneTor.Model.Folder;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Folders;

namespace TorneTor.Resource.Folders;

/// <summary>
/// Covers syncing one folder and reconciling the set of top-level folders a tenant can see with the
/// server.
/// </summary>
public interface IFolderSyncResource
{
    /// <summary>
    /// Syncs a folder entirely (downloads folder if new, resyncs folder if exists)
    /// </summary>
    Task<RegistryEntry> SyncFolderAsync(Rest.Clients.Folders.Folder folder, string parentRegistryId,
        CancellationToken cToken);

    /// <summary>
    /// Syncs a folder entirely (downloads folder if new, resyncs folder if exists).
    /// Downloads the folder from the server based on folder id and parent registry id.
    /// </summary>
    /// <param name="userId">Current user id</param>
    /// <param name="folderId">Id of the folder to sync</param>
    Task<RegistryEntry> SyncFolderAsync(string userId, string folderId, string parentRegistryId, 
        CancellationToken cToken);

    /// <summary>
    /// Syncs all given top-level folders (downloads and adds new folders to tenant).
    /// </summary>
    /// <exception cref="ApiException">If connection to server failed.</exception>
    Task AddNewlyVisibleTopLevelFoldersAsync(
        RegistryEntry tenantEntry, IEnumerable<Rest.Clients.Folders.Folder> sharedTopLevelFolders,
        CancellationToken cToken);

    /// <summary>
    /// Deletes all top-level folders that are no longer visible for the current user (e.g. group removed from collection.
    /// </summary>
    Task RemoveNoLongerVisibleTopLevelFoldersAsync(
        RegistryEntry tenantEntry, HashSet<string> sharedTopLevelFolderIds,
        CancellationToken cToken);

    /// <summary>
    /// Works with a tenant entry, whereas CreateOrConnectFolderAsync works with a parent id string.
    /// </summary>
    Task<RegistryEntry> CreateFolderLocallyAsync(RegistryEntry tenantEntry,
        Rest.Clients.Folders.Folder folder, CancellationToken cToken);

    /// <summary>
    /// Create-or-connect suggests an existing local folder may be linked instead of a duplicate
    /// being created.
    /// </summary>
    Task<RegistryEntry> CreateOrConnectFolderAsync(Rest.Clients.Folders.Folder folder, string parentId,
        CancellationToken cToken);

    /// <summary>
    /// This and MoveSyncedFoldersToTenantAsync take the registry persistence explicitly, so the
    /// caller chooses which persistence they act on.
    /// </summary>
    Task AddUpdatedSharedFoldersToTenantAsync(IRegistryPersistence registryPersistence,
        RegistryEntry tenantEntry, CancellationToken cToken);

    /// <summary>
    /// The caller passes in the OpLockCollection of open file handles, so those handles are owned
    /// by the caller during the operation.
    /// </summary>
    Task HandleNewParentAvailableForCloudViewAsync(RegistryEntry tenantEntry,
        string collectionId, OpLockCollection fileHandles, CancellationToken cToken);

    /// <summary>
    /// Fetches shared non-root children of targeted entry from server.
    /// Child will only be considered shared if it doesn't have a <code>RemoteFsId</code>
    /// and not any of its ancestors.
    /// </summary>
    /// <param name="tenantEntry">Current tenant</param>
    /// <param name="collectionId">The collectionId to get the shared status for</param>
    /// <exception cref="AccessException">If entry containing target ID is not a collection or target folder not found.</exception>
    Task<IEnumerable<IFolderBaseData>> GetSharedFoldersOfCollectionFromServerAsync(
        RegistryEntry tenantEntry, string collectionId, CancellationToken cToken);

    /// <summary>
    /// Fetches all top-level folders shared with current user from server.
    /// </summary>
    /// <param name="tenantEntry">Tenant to search in.</param>
    /// <returns>Top level folders from server, including child folders and its descendants, but not root.</returns>
    Task<IEnumerable<Rest.Clients.Folders.Folder>> GetTopLevelSharedFoldersOnServerAsync(RegistryEntry tenantEntry,
        CancellationToken cToken);

    /// <summary>
    /// Fetches remote data for the <code>entry</code> exactly matching the <code>entry</code> name.
    ///
    /// If the entry shares a name with another Document or Location, only the Folder is returned.
    /// </summary>
    /// <returns>The remote folder matching the entry.</returns>
    /// <exception cref="InvalidOperationException">If no registryPersistence was set.</exception>
    Task<Rest.Clients.Folders.Folder> GetRemoteFolderForEntry(RegistryEntry entry, RegistryEntry parentEntry,
        CancellationToken cToken);

    /// <returns>
    /// The Folder's backend ID
    /// </returns>
    string GetFolderBackendId(RegistryEntry folderEntry);

    /// <summary>
    /// rootPath and collectionId identify the synced folders that are moved under the given tenant
    /// entry.
    /// </summary>
    Task MoveSyncedFoldersToTenantAsync(IRegistryPersistence registryPersistence,
        string rootPath, string collectionId, RegistryEntry tenantEntry,
        CancellationToken cToken);

    /// <summary>
    /// Removes the folder from local persistence.
    /// Recursively removes any files and folders which are below the given path in the FS hierarchy.
    /// Does *not* check for conflicts, so make sure to call this from a safe method and ONLY AFTER evidence has been collected
    /// that this entry should be deleted regardless of what happens to it/its child entries/on the underlying filesystem!
    /// </summary>
    /// <param name="folder">The FolderEntry to be deleted</param>
    Task RemoveNoLongerVisibleFolderAsync(RegistryEntry folder, CancellationToken cToken);

    /// <summary>
    /// Throws instead of deleting when the folder has changed. targetFolder is the folder involved
    /// besides the one being deleted.
    /// </summary>
    Task TryDeleteFolderOrThrowIfChanged(IRegistryPersistence registryPersistence, RegistryEntry folderEntry,
        RegistryEntry targetFolder, CancellationToken cToken);
}
