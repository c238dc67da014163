/*
 * Builds requests on a single document's endpoints for a given user: metadata, existence, right,
 * content and preview downloads, lock, rename, delete and version upload. Plain calls go through
 * the base ExecuteAsync. Downloads use SendStreamingAsync instead and return a DownloadRequest
 * that receives the HTTP client, the response and the body stream wrapped by the stream wrapper.
 * Version uploads pass their file stream through the same wrapper.
 */
using System.Net;
using System.Net.Http.Headers;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using TorneTor.Rest.Wrapper;
using RestSharp;

namespace TorneTor.Rest.Clients.Documents;

public class DocumentRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler, IStreamWrapper streamWrapper)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), IDocumentRestClient
{
    private const string DOCUMENT = "documents/{id}";

    public Task<DocumentFullMetadata> GetDocumentMetadataAsync(string userId, string documentId, CancellationToken cToken)
    {
        return GetDocumentMetadataAsync<DocumentFullMetadata>(userId, documentId, cToken);
    }

    /// <summary>
    /// The same GET serves every metadata type; T only decides which fields are deserialized.
    /// </summary>
    public Task<T> GetDocumentMetadataAsync<T>(string userId, string documentId, CancellationToken cToken) where T : IDocumentBasicMetadata
    {
        return ExecuteAsync<T>(userId, DocumentRequest(DOCUMENT, documentId, Method.Get), cToken);
    }

    public async Task<bool> DocumentExistsAsync(string userId, string documentId, CancellationToken cToken)
    {
        try
        {
            // Only a NotFoundException is mapped to false; any other failure propagates to the
            // caller.
            await ExecuteAsync(userId, DocumentRequest(DOCUMENT, documentId, Method.Get), cToken);
            return true;
        }
        catch (NotFoundException)
        {
            return false;
        }
    }

    public Task<DocumentActiveRight> GetDocumentActiveRightAsync(string userId, string documentId, CancellationToken cToken)
    {
        // This is the same GET as the metadata call, deserialized into a type that holds only
        // Right.
        return ExecuteAsync<DocumentActiveRight>(userId, DocumentRequest(DOCUMENT, documentId, Method.Get), cToken);
    }

    public Task<DownloadRequest> DownloadDocumentAsync(string userId, string documentId, long offset, CancellationToken cToken)
    {
        RestRequest request = DocumentRequest(DOCUMENT + "/content", documentId, Method.Get);
        // An offset of 0 or below requests the whole file. For example, offset 1024 sends "Range:
        // bytes=1024-", which asks for everything after the first 1024 bytes.
        if (offset > 0)
        {
            request.AddHeader("Range", new RangeHeaderValue(offset, null).ToString());
        }

        return DownloadAsync(userId, request, cToken);
    }

    public Task<DownloadRequest> DownloadPreviewAsync(string userId, string documentId, PreviewSize size, long version, CancellationToken cToken)
    {
        // The size is sent as the enum member's name, lowered with the invariant culture, and the
        // version as a number.
        RestRequest request = DocumentRequest(DOCUMENT + "/preview", documentId, Method.Get)
            .AddQueryParameter("size", size.ToString().ToLowerInvariant())
            .AddQueryParameter("version", version);

        return DownloadAsync(userId, request, cToken);
    }

    public Task AddLockAsync(string userId, string documentId, CancellationToken cToken)
    {
        return ExecuteAsync(userId, DocumentRequest(DOCUMENT + "/lock", documentId, Method.Post), cToken);
    }

    public Task RemoveLockAsync(string userId, string documentId, CancellationToken cToken)
    {
        return ExecuteAsync(userId, DocumentRequest(DOCUMENT + "/lock", documentId, Method.Delete), cToken);
    }

    public Task<RenameDocumentResponse> RenameDocumentAsync(string userId, string documentId, string newName, CancellationToken cToken)
    {
        RestRequest request = DocumentRequest(DOCUMENT + "/name", documentId, Method.Put)
            .AddJsonBody(new { Name = newName });
        return ExecuteAsync<RenameDocumentResponse>(userId, request, cToken);
    }

    public Task<DeleteDocumentResponse> DeleteDocumentAsync(string userId, string documentId, CancellationToken cToken)
    {
        return ExecuteAsync<DeleteDocumentResponse>(userId, DocumentRequest(DOCUMENT, documentId, Method.Delete), cToken);
    }

    public Task<NewVersionUploadResponse> UploadNewVersionAsync(string userId, string documentId, string fileName, string localPath, CancellationToken cToken)
    {
        RestRequest request = DocumentRequest(DOCUMENT + "/versions", documentId, Method.Post);
        // The file is opened anew for each attempt, e.g. again after a token refresh.
        request.AddFile("file", () => streamWrapper.WrapUploadStream(File.OpenRead(localPath)), fileName);
        // The file name is sent twice: as the file part's file name and as a separate "name" form
        // field.
        request.AddParameter("name", fileName);
        return ExecuteAsync<NewVersionUploadResponse>(userId, request, cToken);
    }

    private async Task<DownloadRequest> DownloadAsync(string userId, RestRequest request, CancellationToken cToken)
    {
        (HttpClient client, HttpResponseMessage message) = await SendStreamingAsync(userId, request, cToken);
        // On 204 no DownloadRequest will receive the client and response, so both are disposed
        // here before NoContentException is thrown.
        if (message.StatusCode == HttpStatusCode.NoContent)
        {
            message.Dispose();
            client.Dispose();
            throw new NoContentException($"'{request.Resource}' has no content yet.");
        }

        // On this path the response and client are not disposed; they are handed to the
        // DownloadRequest so they stay alive while the stream is read.
        Stream stream = await message.Content.ReadAsStreamAsync(cToken);
        // A missing Content-Length header is reported as a length of 0.
        return new DownloadRequest(message.Content.Headers.ContentLength ?? 0, streamWrapper.WrapDownloadStream(stream), message, client);
    }

    private static RestRequest DocumentRequest(string resource, string documentId, Method method)
    {
        return new RestRequest(resource, method).AddUrlSegment("id", documentId);
    }
}
