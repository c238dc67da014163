/*
 * Loads shared folders and collections from the server, maps a folder to sync onto a registry
 * entry, and undoes the sync of a branch. The registry persistence comes in as an argument of each
 * method rather than a field. UnsyncBranchAsync changes statuses, then, unless the path is still
 * synced, marks the subtree, unmarks folders that keep IGNORED and their ancestors, moves changed
 * children to lost and found, deletes what is still marked and prunes empty ancestors through
 * RemoveAllNotSyncedEmptyParentsAsync.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.Users;
using TorneTor.Utils;
using Ninject;

namespace TorneTor.Resource
{
  public class SyncResource : ISyncResource
  {
    private readonly IFoldersRestClient _foldersRestClient;
    private readonly ICollectionsRestClient _collectionsRestClient;
    private readonly IRegistryPersistenceResource _registryPersistenceResource;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly ILostFoundResource _lostFoundResource;

    [Inject]
    public SyncResource(OAuthResource oAuthResource, IUserResource userResource, IOAuthPersistence oAuthPersistence,
      IUserPersistence userPersistence,
      IFoldersRestClient foldersRestClient, ITenantsRestClient tenantsRestClient,
      ICollectionsRestClient collectionsRestClient, IDbExecutor dbExecutor,
      IRegistryPersistenceResource registryPersistenceResource, IPlaceholderResource placeholderResource,
      ILostFoundResource lostFoundResource)
    {
      _foldersRestClient = foldersRestClient;
      _collectionsRestClient = collectionsRestClient;
      _registryPersistenceResource = registryPersistenceResource;
      _placeholderResource = placeholderResource;
      _lostFoundResource = lostFoundResource;
    }

    public async Task<IEnumerable<Folder>> LoadTopLevelSharedFoldersFromServer(string userId, CancellationToken cToken)
    {
      var folderFetchParams = FolderFetchParams.TopmostSharedWithSharingsAndHasSubfolders(userId);
      return await _foldersRestClient.GetFoldersAsync(folderFetchParams, cToken);
    }

    public async Task<IEnumerable<Collection>> LoadCollectionsFromServerAsync(string userId, CancellationToken cToken)
    {
      var collections = await _collectionsRestClient.GetCollectionsAsync(userId, null, true, cToken);
      // A null server result becomes an empty array; otherwise collections flagged IsIntelligent
      // are dropped and the rest are materialized into a list.
      if (collections != null)
      {
        return collections.Where(c => !c.IsIntelligent).ToList();
      }
      return Array.Empty<Collection>();
    }

    public async Task<RegistryEntry> GetOrCreateSyncRootEntryAsync(IRegistryPersistence registryPersistence,
      IUserGroupPersistence userGroupPersistence,
      Dictionary<string, Collection> requiredCollections, RegistryEntry tenantEntry,
      Folder folderToSync, CancellationToken cToken)
    {
      RegistryEntry syncRootEntry;
      // Only a folder whose Collection key is present in requiredCollections gets a collection
      // entry; a null Collection or an unknown key maps the folder to tenantEntry.
      if (folderToSync.Collection != null && requiredCollections.TryGetValue(folderToSync.Collection, out var col))
      {
        syncRootEntry = await GetOrCreateCollectionEntryAsync(registryPersistence, userGroupPersistence, tenantEntry, folderToSync, col, cToken);
      }
      else
      {
        syncRootEntry = tenantEntry;
      }

      return syncRootEntry;
    }

    private async Task<RegistryEntry> GetOrCreateCollectionEntryAsync(IRegistryPersistence registryPersistence, IUserGroupPersistence userGroupPersistence, 
        RegistryEntry tenantEntry, Folder folderToSync, Collection collection, CancellationToken cToken)
    {
      var collectionEntry =
        await registryPersistence.LoadCollectionByBackendIdAsync(folderToSync.Collection, cToken);

      // An existing entry is returned as is, so repeating the call loads it without creating a
      // second entry or placeholder.
      if (collectionEntry != null)
      {
        return collectionEntry;
      }

      collectionEntry = await _registryPersistenceResource.CreateCollectionEntryAsync(registryPersistence, userGroupPersistence, collection, tenantEntry, cToken);
      await _placeholderResource.CreateOrConvertPlaceholderForEntryAsync(collectionEntry, Vanara.PInvoke.CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC, cToken);

      return collectionEntry;
    }

    public async Task<RegistryEntry> FindClosestKnownParentFolderAsync(IRegistryPersistence registryPersistence,
      Folder folderToSync, CancellationToken cToken)
    {
      if (folderToSync.Path != null)
      {
        // Walks Path from its last element back to the first and returns the first folder the
        // registry knows; for Path [A, B, C] it tries C, then B, then A, and returns null if none
        // match or Path is null.
        foreach (var folderId in Enumerable.Reverse(folderToSync.Path))
        {
          var existingParent = await registryPersistence.LoadFolderByIdAsync(folderId, cToken);
          if (existingParent != null)
          {
            return existingParent;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Clears Synced and IGNORED, sets OFFLINE, and drops the branch's registry entries unless
    /// another sync still covers its path.
    /// </summary>
    public async Task UnsyncBranchAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken)
    {
      await registryPersistence.UpdateStatusByIdAsync(entry.Id,
        RegistryStatus.Synced | RegistryStatus.IGNORED,
        RegistryStatus.OFFLINE,
        cToken);

      var tenant = await registryPersistence.LoadTenantForUserAsync(entry.UserId, cToken);
      // The tenant entry gets the same status change only when it is hydrated and is the direct
      // parent of the unsynced entry.
      if (tenant.IsHydrated && tenant.Id == entry.ParentId)
      {
        await registryPersistence.UpdateStatusByIdAsync(tenant.Id,
          RegistryStatus.Synced | RegistryStatus.IGNORED,
          RegistryStatus.OFFLINE,
          cToken);
      }

      // If another sync still covers entry.FilePath, only the status changes above are kept and no
      // entries are removed.
      if (await _registryPersistenceResource.IsSyncedPathAsync(registryPersistence, entry.FilePath, cToken))
      {
        return;
      }

      // Collection is dehydrated so we remove all related entries now
      await registryPersistence.UpdateStatusByPrefixAsync(entry.FilePath, RegistryStatus.OFFLINE,
        RegistryStatus.PARENT_NOT_SYNCED, cToken);

      // Folder paths loaded for IGNORED under the branch get the marking reversed on their
      // subtrees, since the two statuses are swapped relative to the call above, taking them out
      // of what DeleteByStatusAsync removes.
      var entryPaths = await registryPersistence.LoadFilePathsByStatusAsync(entry.FilePath, RegistryStatus.IGNORED, cToken, RegistryType.Folder);

      // Ancestors of every such folder go into a set, so a parent shared by several IGNORED
      // folders is updated once, and those parents are unmarked too.
      var syncedParentPaths = new HashSet<string>();
      foreach (var entryPath in entryPaths)
      {
        syncedParentPaths.UnionWith(DataPathUtils.GetAllParentPaths(entryPath));
        await registryPersistence.UpdateStatusByPrefixAsync(entryPath,
          RegistryStatus.PARENT_NOT_SYNCED, RegistryStatus.OFFLINE, cToken);
      }

      foreach (var syncedParentPath in syncedParentPaths)
      {
        await registryPersistence.UpdateStatusByPathAsync(syncedParentPath,
          RegistryStatus.PARENT_NOT_SYNCED, RegistryStatus.OFFLINE, cToken);
      }

      // Runs before DeleteByStatusAsync, which drops every entry still marked PARENT_NOT_SYNCED,
      // and pruning then starts at the entry's parent.
      await _lostFoundResource.MoveChangedDirectoryChildrenToLostFoundAsync(registryPersistence, entry.FilePath, cToken);

      await registryPersistence.DeleteByStatusAsync(RegistryStatus.PARENT_NOT_SYNCED, cToken);
      await RemoveAllNotSyncedEmptyParentsAsync(registryPersistence, entry.ParentId, cToken);
    }

    public async Task RemoveAllNotSyncedEmptyParentsAsync(IRegistryPersistence registryPersistence, string entryId, CancellationToken cToken)
    {
      var currentParent = await registryPersistence.LoadByIdAsync(entryId, cToken);

      // Climbs parent by parent deleting each entry, stopping at the first that is missing, is a
      // tenant, carries IGNORED or still has children; deleting an empty folder can leave its
      // parent empty, which the next pass then removes.
      while (currentParent != null && currentParent.FileType != RegistryType.TENANT &&
             (currentParent.Status & RegistryStatus.IGNORED) == 0 &&
             !await registryPersistence.HasChildrenAsync(currentParent.Id, cToken))
      {
        await registryPersistence.DeleteRegistryAsync(currentParent.Id, cToken);
        currentParent = await registryPersistence.LoadByIdAsync(currentParent.ParentId, cToken);
      }
    }
  }
}
