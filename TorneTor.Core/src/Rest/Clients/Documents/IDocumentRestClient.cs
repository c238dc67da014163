using TorneTor.Rest.Clients.Documents.Metadata;

namespace TorneTor.Rest.Clients.Documents;

/// <summary>
/// Calls on one document, each on behalf of the given user.
/// </summary>
public interface IDocumentRestClient
{
    Task<DocumentFullMetadata> GetDocumentMetadataAsync(string userId, string documentId, CancellationToken cToken);

    /// <summary>
    /// Throws NotFoundException when the document is gone, trashed or not visible to the user.
    /// </summary>
    Task<T> GetDocumentMetadataAsync<T>(string userId, string documentId, CancellationToken cToken) where T : IDocumentBasicMetadata;

    Task<bool> DocumentExistsAsync(string userId, string documentId, CancellationToken cToken);

    Task<DocumentActiveRight> GetDocumentActiveRightAsync(string userId, string documentId, CancellationToken cToken);

    /// <summary>
    /// The content from the offset to the end.
    /// </summary>
    Task<DownloadRequest> DownloadDocumentAsync(string userId, string documentId, long offset, CancellationToken cToken);

    /// <summary>
    /// Throws NoContentException while the preview is not made yet, NotAcceptableException for a
    /// document without previews.
    /// </summary>
    Task<DownloadRequest> DownloadPreviewAsync(string userId, string documentId, PreviewSize size, long version, CancellationToken cToken);

    /// <summary>
    /// Throws a RestClientException with status 409 when another user holds the lock.
    /// </summary>
    Task AddLockAsync(string userId, string documentId, CancellationToken cToken);

    Task RemoveLockAsync(string userId, string documentId, CancellationToken cToken);

    Task<RenameDocumentResponse> RenameDocumentAsync(string userId, string documentId, string newName, CancellationToken cToken);

    /// <summary>
    /// Moves the document to the trash; a document that could not be deleted is listed in the
    /// answer.
    /// </summary>
    Task<DeleteDocumentResponse> DeleteDocumentAsync(string userId, string documentId, CancellationToken cToken);

    /// <summary>
    /// Uploads the file as the document's new version under the given name.
    /// </summary>
    Task<NewVersionUploadResponse> UploadNewVersionAsync(string userId, string documentId, string fileName, string localPath, CancellationToken cToken);
}
