using TorneTor.Rest.Clients.Documents.Metadata;

namespace TorneTor.Rest.Clients.Documents;

/// <summary>
/// Calls on several documents: listing, search, upload of new documents and moves, each on behalf
/// of the given user.
/// </summary>
public interface IDocumentsRestClient
{
    /// <summary>
    /// The documents in the folder, or without a folder those in the collection's root, by version
    /// date (oldest first), from lastVersionDate on when given, one page of rows from offset.
    /// </summary>
    Task<DocumentSearchResults<T>> GetAsync<T>(string userId, string collectionId, IEnumerable<string> fields, string folderId,
        DateTime? lastVersionDate, int offset, int rows, CancellationToken cToken) where T : IDocumentBasicMetadata;

    /// <summary>
    /// The documents shared directly with one of the groups, paged as GetAsync.
    /// </summary>
    Task<DocumentSearchResults<T>> SearchAsync<T>(string userId, string[] groupIds, string[] fields, DateTime? lastVersionDate,
        int offset, int rows, CancellationToken cToken) where T : IDocumentBasicMetadata;

    Task<DocumentSearchResults<T>> SearchAsync<T>(string userId, DocumentSearchRequest request, CancellationToken cToken) where T : IDocumentBasicMetadata;

    /// <summary>
    /// A folder implies its collection; throws BadRequestException when a document is not in the
    /// source.
    /// </summary>
    Task MoveDocumentsAsync(string userId, string[] documentIds, string sourceCollectionId, string sourceFolderId,
        string targetCollectionId, string targetFolderId, CancellationToken cToken);

    /// <summary>
    /// Uploads the file as a new document into the collection's root or into the folder (give
    /// one of them).
    /// </summary>
    Task<UploadDocumentResponse> UploadDocumentAsync(string userId, string fileName, string localPath, DateTime? versionDate,
        string collectionId, string folderId, CancellationToken cToken);
}
