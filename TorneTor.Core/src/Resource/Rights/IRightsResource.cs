using TorneTor.Persistence.Registry;
using TorneTor.Model.Registry;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Folders;

namespace TorneTor.Resource.Rights;

/// <summary>
/// The enum order is not a ranking of rights. Which right a grant needs depends on the registry
/// type, as GetRequiredRightForFileType shows.
/// </summary>
public enum Grant
{
    /**
     * User can only view folder/document
     */
    NONE,
    /**
     * User can only view and delete folder/document.
     */
    DELETE,
    /**
     * User can view, rename and delete folder/document.
     */
    ERASE,
    /**
     * User can view and delete folder/document and is allowed to rename.
     */
    RENAME,
    /**
     * Read + Username can share the Registry entry with others.
     */
    MANAGE_SHARINGS,
    /**
     * User can view and delete folder and add documents to folder.
     */
    ADD_DOCUMENTS,
    /**
     * User can view, rename folder and remove documents from folder.
     */
    REMOVE_DOCUMENTS,
    /**
     * User can view, rename and change version/filecontent of a document.
     */
    MANAGE_VERSIONS,
    /**
     * User can view, delete and add subfolders to a folder.
     */
    ADD_FOLDERS,
    /**
     * User can view, rename folder and add document.
     */
    LOCK,
    /**
     * User can view, rename folder add and delete subfolders and add/remove documents to/from folder.
     */
    MANAGE_EXTERNAL_LINKS
}

/// <summary>
/// Local checks work from the right stored on the entry. HasRemoteActiveRightForGrantAsync asks the
/// server and then writes the grant back onto the entry.
/// </summary>
public interface IRightsResource
{
    /**
     * Returns true if username has the role defined in RegistryEntry or inherit one or more roles from hierarchy roles
     * <p>
     * We use this when we have already fetched the dbEntity for the RegistryEntry
     */
    Task<bool> HasActiveRightForChangeAsync(RegistryEntry entry, RegistryChangeType changeType, CancellationToken cToken);

    /// <summary>
    /// For a move, both the source entry and the target entry are checked.
    /// </summary>
    Task<bool> HasActiveRightForMoveAsync(RegistryEntry entry, RegistryEntry targetEntry, CancellationToken cToken);

    /// <param name="type">Registry type of the entry to check.</param>
    /// <param name="grant">Grant to check.</param>
    /// <param name="activeRight">Right to check against with</param>
    /// <returns><b>True</b>, if <code>activeRight</code> suffices for <code>grant</code> on the given
    /// <code>type</code>.</returns>
    bool HasRequiredRightForGrant(RegistryType type, Grant grant, RegistryRight activeRight);

    /// <summary>
    /// One overload takes a backend id and the other a RegistryEntry. Both need the share target
    /// type and the target id.
    /// </summary>
    Task UpdateRightsOnEntryAsync(string backendId, RegistryRight newRight, RightsShareTargetType shareType,
        string targetId, CancellationToken cToken);

    Task UpdateRightsOnEntryAsync(RegistryEntry entry, RegistryRight newRight, RightsShareTargetType shareType, string targetId, CancellationToken cToken);

    /// <summary>
    /// Only the document sync returns a bool. The collection and folder syncs return nothing, so a
    /// failure in those cannot be seen from their return value.
    /// </summary>
    Task<bool> SyncDocumentRightWithRemoteAsync(string userId, string backendId,
        CancellationToken cToken);

    Task SyncCollectionRightWithRemoteAsync(string userId, string backendId, 
        CancellationToken cToken);
        
    Task SyncFolderRightWithRemoteAsync(string userId, string backendId, 
        CancellationToken cToken);

    /// <summary>
    /// The Apply methods take the persistence objects explicitly, so the caller chooses which store
    /// receives the rights read from remote metadata.
    /// </summary>
    Task ApplyDocumentRightFromRemoteAsync(IRegistryPersistence registryPersistence,
        IUserGroupPersistence userGroupPersistence, string userId, IDocumentBasicMetadata document, 
        CancellationToken cToken);

    Task ApplyFolderRightFromRemoteAsync(IRegistryPersistence registryPersistence, 
        IUserGroupPersistence userGroupPersistence, string userId, Folder folder, 
        CancellationToken cToken);

    Task ApplyCollectionRightFromRemoteAsync(IRegistryPersistence registryPersistence, 
        IUserGroupPersistence userGroupPersistence, string userId, Collection collection, 
        CancellationToken cToken);

    /// <summary>
    /// Sets the entry's right to owner level.
    /// </summary>
    Task UpdateRightToOwnerAsync(RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Clears rights by backend id, not by entry.
    /// </summary>
    Task ClearRightsAsync(string backendId, CancellationToken cToken);

    /// <summary>
    /// Chooses the document, folder or collection sync from the entry itself.
    /// </summary>
    Task SyncEntryRightWithRemoteAsync(RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Returns the required right for a given grant on a given registry type.
    /// </summary>
    /// <param name="type">Type of the registry entry to check.</param>
    /// <param name="grant">Grant to check.</param>
    /// <returns>Required right for the grant.</returns>
    RegistryRight GetRequiredRightForFileType(RegistryType type, Grant grant);

    /// <summary>
    /// Checks the current users <em>API</em> right on the remote for the registry entry backend id and grant.
    /// <b>Sets</b> the permission grant on the entry afterwards.
    /// </summary>
    /// <param name="entry">The registry entry to check.</param>
    /// <param name="grant">The grant to check.</param>
    /// <returns>True if the grant is active for the current user, else False.</returns>
    Task<bool> HasRemoteActiveRightForGrantAsync(RegistryEntry entry, Grant grant, CancellationToken cToken);
}
