/*
 * Declares collection synchronisation and deletion for a user. Synchronisation has four overloads
 * that combine a UserData or a user id with a collection id or a Collection object, and each
 * yields a RegistryEntry.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.User;
using log4net;

namespace TorneTor.Resource.Collections;

public interface ICollectionSyncResource
{
    /// <summary>
    /// Both skip sets and the token are optional; the sets default to null and the token defaults
    /// to default.
    /// </summary>
    Task DeleteCollectionAsync(
        RegistryEntry collectionEntry,
        string userId, ISet<string> skipDocuments = null, ISet<string> skipFolders = null, CancellationToken cToken = default);

    /// <summary>
    ///     Delete the collection but keep the shared folders under the Lost+Found directory.
    /// </summary>
    Task DeleteCollectionWithLostFoundButKeepSharedFoldersAsync(RegistryEntry collectionEntry, string userId,
        CancellationToken cToken);

    Task<RegistryEntry> SyncCollectionAsync(UserData user, string collectionId, CancellationToken cToken);

    Task<RegistryEntry> SyncCollectionAsync(string userId, string collectionId, CancellationToken cToken);

    Task<RegistryEntry> SyncCollectionAsync(UserData user, Collection collection, CancellationToken cToken);
    Task<RegistryEntry> SyncCollectionAsync(string userId, Collection collection, CancellationToken cToken);
}
