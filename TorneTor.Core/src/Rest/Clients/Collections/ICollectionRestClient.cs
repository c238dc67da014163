using TorneTor.Model.Registry;

namespace TorneTor.Rest.Clients.Collections;

/// <summary>
/// Calls on one collection, each on behalf of the given user.
/// </summary>
public interface ICollectionRestClient
{
    Task<Collection> GetCollectionAsync(string userId, string collectionId, CancellationToken cToken);

    /// <summary>
    /// With the fields to send (RestRequestFields).
    /// </summary>
    Task<Collection> GetCollectionAsync(string userId, string collectionId, string fields, CancellationToken cToken);

    Task<bool> CollectionExistsAsync(string userId, string collectionId, CancellationToken cToken);

    Task<RegistryRight> GetCollectionActiveRight(string userId, string collectionId, CancellationToken cToken);

    Task RenameCollectionAsync(string userId, string collectionId, string newName, CancellationToken cToken);

    /// <summary>
    /// Its folders go; its documents stay, outside it.
    /// </summary>
    Task DeleteCollectionAsync(string userId, string collectionId, CancellationToken cToken);

    /// <summary>
    /// Deletes the collection with its documents. Without ignoreChildren the call fails (409) when
    /// anything would have to remain.
    /// </summary>
    Task<EraseResponse> EraseCollectionAsync(string userId, string collectionId, bool ignoreChildren, CancellationToken cToken);

    Task<CollectionDocumentResponse> AddDocumentToCollectionAsync(string userId, string documentId, string collectionId, CancellationToken cToken);

    Task<CollectionDocumentResponse> RemoveDocumentFromCollectionAsync(string userId, string documentId, string collectionId, CancellationToken cToken);
}
