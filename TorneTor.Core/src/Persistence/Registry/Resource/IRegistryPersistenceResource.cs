/*
 * Declares registry operations that receive the IRegistryPersistence to work on as their first
 * argument rather than holding one, so each caller picks the store per call. The members cover
 * making entry names unique or undoing that, creating entries from tenant, collection, folder and
 * document data, lookups returning a RegistryEntry, and moving, deleting and storing changes.
 * Every member returns a Task and takes a CancellationToken as its last parameter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Folder;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Tenant;
using log4net;

namespace TorneTor.Persistence.Registry.Resource;

public interface IRegistryPersistenceResource
{
    Task DeUniquifyEntryAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Takes the entry's prior path as a separate string besides the entry itself.
    /// </summary>
    Task UniquifySingleEntryAsync(IRegistryPersistence persistence, RegistryEntry entry, string originalPath,
        CancellationToken cToken);

    Task StoreWithUniqueNameAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken);

    Task UniquifyAllEntriesAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Unlike the other uniquifying members, this one yields a bool.
    /// </summary>
    Task<bool> UpdateWithUniqueNameAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Needs neither a parent entry nor an IUserGroupPersistence, unlike the collection, folder and
    /// document creators below.
    /// </summary>
    Task<RegistryEntry> CreateTenantEntryAsync(IRegistryPersistence registryPersistence,
        TenantData tenantData,
        CancellationToken cToken);

    Task<RegistryEntry> CreateCollectionEntryAsync(IRegistryPersistence registryPersistence,
        IUserGroupPersistence userGroupPersistence,
        Collection collection, RegistryEntry parentEntry, CancellationToken cToken);

    Task<RegistryEntry> CreateFolderEntryAsync(IRegistryPersistence registryPersistence,
        IUserGroupPersistence userGroupPersistence,
        IFolderBaseData folder,
        RegistryEntry parentEntry,
        CancellationToken cToken);

    /// <summary>
    /// Generic so that any metadata type can be passed if it implements all three of the basic,
    /// lock and link metadata interfaces.
    /// </summary>
    Task<RegistryEntry> CreateDocumentEntryAsync<T>(IRegistryPersistence registryPersistence,
        IUserGroupPersistence userGroupPersistence,
        RegistryEntry parent, T metadata, CancellationToken cToken) where T : IDocumentBasicMetadata,
        IDocumentLockMetadata, IDocumentLinkMetadata;

    Task<bool> IsSyncedPathAsync(IRegistryPersistence registryPersistence, string path, CancellationToken cToken);

    /// <summary>
    /// Takes the new name and collection id as well as the new parent, so all three are given in
    /// one call.
    /// </summary>
    Task MoveBelowParentAsync(IRegistryPersistence registryPersistence, RegistryEntry entry,
        RegistryEntry newParent, string name, string collectionId, CancellationToken cToken);

    /// <summary>
    /// Looks up by backend id string relative to the given parent entry.
    /// </summary>
    Task<RegistryEntry> FindEntryInRootBranchOfAsync(IRegistryPersistence registryPersistence, string backendId, RegistryEntry parent,
        CancellationToken cToken);

    /// <summary>
    /// Takes only the entry, so the sibling is found from data the entry itself carries.
    /// </summary>
    Task<RegistryEntry> FindNameConflictingSiblingEntryAsync(IRegistryPersistence registryPersistence,
        RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Receives the previous document entry and a sequence of entries for the current backend id
    /// owner, so more than one owner can be passed.
    /// </summary>
    Task StoreAsChangeOfAsync(IRegistryPersistence registryPersistence,
        RegistryEntry entry,
        RegistryEntry previousDocument,
        IEnumerable<RegistryEntry> currentBackendIdOwner,
        CancellationToken cToken);

    Task RefreshArchivedStatusOnMoveAsync(IRegistryPersistence registryPersistence, RegistryEntry entry,
        CancellationToken cToken);

    Task DeleteEntryAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken);

    Task MarkAsMovedAsync(IRegistryPersistence registryPersistence, RegistryEntry entry, CancellationToken cToken);
}
