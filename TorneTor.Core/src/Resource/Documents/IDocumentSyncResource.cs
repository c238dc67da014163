/*
 * Declares document sync operations: syncing document metadata under a parent into a registry
 * entry, checking collection and folder membership, deleting a document entry, and marking a file
 * hydrated while recalculating its checksum.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents.Metadata;

namespace TorneTor.Resource.Documents;

public interface IDocumentSyncResource
{
    /// <summary>
    /// The constraint requires metadata that supplies basic, lock and link data together, so one
    /// object must implement all three interfaces.
    /// </summary>
    Task<RegistryEntry> SyncDocumentAsync<T>(string parentId, T documentMetadata, CancellationToken cToken)
        where T : IDocumentBasicMetadata, IDocumentLockMetadata, IDocumentLinkMetadata;

    bool IsDocumentInCollection(string collectionId, IDocumentSharingMetadata documentMetadata);

    bool IsDocumentInFolder(string folderId, IDocumentFolderMetadata documentMetadata);

    Task TryDeleteDocumentOrThrowIfChangedAsync(IRegistryPersistence registryPersistence,
        RegistryEntry documentEntry, CancellationToken cToken);

    Task<bool> MarkDocumentAsHydratedAndRecalculateChecksumAsync(string fullPath, string registryId, long fileSize, CancellationToken cToken);
}
