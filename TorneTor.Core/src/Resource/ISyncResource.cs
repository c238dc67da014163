/*
 * Declares creating a sync root entry, loading collections and top-level shared folders from the
 * server, unsyncing a branch and removing unsynced empty parents.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Folders;
using log4net;

namespace TorneTor.Resource;

public interface ISyncResource
{
    /// <summary>
    /// Needs the required collections keyed by string, the tenant entry and the folder to sync,
    /// plus both stores.
    /// </summary>
    Task<RegistryEntry> GetOrCreateSyncRootEntryAsync(
        IRegistryPersistence registryPersistence,
        IUserGroupPersistence userGroupPersistence,
        Dictionary<string, Collection> requiredCollections,
        RegistryEntry tenantEntry,
        Folder folderToSync,
        CancellationToken cToken);

    Task<IEnumerable<Collection>> LoadCollectionsFromServerAsync(string userId, CancellationToken cToken);

    /// <summary>
    /// Lacks the Async suffix yet returns a Task, so callers must await it.
    /// </summary>
    Task<IEnumerable<Folder>> LoadTopLevelSharedFoldersFromServer(string userId, CancellationToken cToken);

    Task RemoveAllNotSyncedEmptyParentsAsync(IRegistryPersistence registryPersistence,
        string entryId,
        CancellationToken cToken);

    Task UnsyncBranchAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken);
}
