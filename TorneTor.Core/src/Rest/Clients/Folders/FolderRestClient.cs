/*
 * Sends calls on a single folder, addressed through the folders/{id} template, on behalf of a user
 * id: read, existence check, rename, delete or erase, and adding or removing a document. Every
 * request is built by FolderRequest, which fills the id segment, and then run through the
 * inherited ExecuteAsync. The CreateException override turns the server's invalid-name bad request
 * into a folder-specific exception.
 */
using TorneTor.Model.Registry;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using RestSharp;

namespace TorneTor.Rest.Clients.Folders;

public class FolderRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), IFolderRestClient
{
    private const string FOLDER = "folders/{id}";
    private const string FOLDER_DOCUMENT = "folders/{id}/documents/{documentId}";
    private const string INVALID_NAME = "invalid-name";

    public Task<Folder> GetFolderAsync(string userId, string folderId, IEnumerable<string> fields, CancellationToken cToken)
    {
        // Fields must not be null, since string.Join throws on a null sequence. They go out
        // comma-joined, e.g. FolderFields.RIGHT as "right,rights".
        RestRequest request = FolderRequest(FOLDER, folderId, Method.Get).AddQueryParameter("fields", string.Join(",", fields));
        return ExecuteAsync<Folder>(userId, request, cToken);
    }

    public async Task<bool> FolderExistsAsync(string userId, string folderId, CancellationToken cToken)
    {
        try
        {
            // Asks only for the id. Only NotFoundException means the folder is absent; any other
            // failure propagates to the caller.
            await ExecuteAsync(userId, FolderRequest(FOLDER, folderId, Method.Get).AddQueryParameter("fields", string.Join(",", FolderFields.ID)), cToken);
            return true;
        }
        catch (NotFoundException)
        {
            return false;
        }
    }

    public async Task<RegistryRight> GetFolderActiveRightAsync(string userId, string folderId, CancellationToken cToken)
    {
        // Fetches the right and rights fields but returns only the acting user's Right.
        return (await GetFolderAsync(userId, folderId, FolderFields.RIGHT, cToken)).Right;
    }

    public Task RenameFolderAsync(string userId, string folderId, string newName, CancellationToken cToken)
    {
        RestRequest request = FolderRequest(FOLDER + "/name", folderId, Method.Put).AddJsonBody(new { Name = newName });
        return ExecuteAsync(userId, request, cToken);
    }

    public Task DeleteFolderAsync(string userId, string folderId, CancellationToken cToken)
    {
        return ExecuteAsync(userId, FolderRequest(FOLDER, folderId, Method.Delete), cToken);
    }

    public Task<EraseResponse> EraseFolderAsync(string userId, string folderId, bool ignoreFolderChildren, CancellationToken cToken)
    {
        // Uses the same DELETE as DeleteFolderAsync, turned into an erase by the query flag;
        // ignore-children is always sent, false included.
        RestRequest request = FolderRequest(FOLDER, folderId, Method.Delete)
            .AddQueryParameter("erase", true)
            .AddQueryParameter("ignore-children", ignoreFolderChildren);
        return ExecuteAsync<EraseResponse>(userId, request, cToken);
    }

    public Task AddDocumentAsync(string userId, string documentId, string folderId, CancellationToken cToken)
    {
        // FolderRequest fills {id} with the folder, and the document id then fills the second
        // segment.
        RestRequest request = FolderRequest(FOLDER_DOCUMENT, folderId, Method.Post).AddUrlSegment("documentId", documentId);
        return ExecuteAsync(userId, request, cToken);
    }

    public Task RemoveDocumentAsync(string userId, string documentId, string folderId, bool createNewVersionOfParentFolder = false, CancellationToken cancel = default)
    {
        RestRequest request = FolderRequest(FOLDER_DOCUMENT, folderId, Method.Delete)
            .AddUrlSegment("documentId", documentId)
            .AddQueryParameter("create-new-version-of-parent-folder", createNewVersionOfParentFolder);
        return ExecuteAsync(userId, request, cancel);
    }

    /// <summary>
    /// A name the server refuses is an invalid folder name here.
    /// </summary>
    protected override Exception CreateException(RestResponse response)
    {
        Exception exception = base.CreateException(response);
        // Only a bad request whose error code is invalid-name is replaced, keeping its message and
        // error response; anything else is returned unchanged.
        if (exception is BadRequestException { ErrorResponse.Error: INVALID_NAME } badRequest)
        {
            return new InvalidFolderNameException(badRequest.Message, badRequest.ErrorResponse);
        }

        return exception;
    }

    private static RestRequest FolderRequest(string resource, string folderId, Method method)
    {
        // Every call in this class goes through this helper, so the {id} segment is always filled.
        return new RestRequest(resource, method).AddUrlSegment("id", folderId);
    }
}
