/*
 * Sends the document-list calls to the server on behalf of a user id. GET documents lists by
 * collection or folder using query parameters, POST documents/search sends a DocumentSearchRequest
 * as JSON, documents/move sends the move as JSON, and POST documents uploads a file as a multipart
 * form. Each method only builds a RestRequest and passes it, with the user id, to the inherited
 * ExecuteAsync, returning that task directly. The upload stream goes through the injected
 * IStreamWrapper.
 */
using System.Globalization;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Wrapper;
using RestSharp;

namespace TorneTor.Rest.Clients.Documents;

public class DocumentsRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler, IStreamWrapper streamWrapper)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), IDocumentsRestClient
{
    private const string DOCUMENTS = "documents";
    private const string SEARCH = "documents/search";

    public Task<DocumentSearchResults<T>> GetAsync<T>(string userId, string collectionId, IEnumerable<string> fields, string folderId,
        DateTime? lastVersionDate, int offset, int rows, CancellationToken cToken) where T : IDocumentBasicMetadata
    {
        // Offset and rows are always sent, even when zero; the optional filters are added only
        // when non-null.
        RestRequest request = new RestRequest(DOCUMENTS)
            .AddQueryParameter("offset", offset)
            .AddQueryParameter("rows", rows);
        AddIfSet(request, "collection", collectionId);
        AddIfSet(request, "folder", folderId);
        AddIfSet(request, "last-version-date", ToIsoDate(lastVersionDate));
        if (fields != null)
        {
            // A non-null but empty fields sequence still sends the parameter with an empty value,
            // since string.Join of nothing is ""; ["id","name"] becomes "id,name".
            request.AddQueryParameter("fields", string.Join(",", fields));
        }

        return ExecuteAsync<DocumentSearchResults<T>>(userId, request, cToken);
    }

    public Task<DocumentSearchResults<T>> SearchAsync<T>(string userId, string[] groupIds, string[] fields, DateTime? lastVersionDate,
        int offset, int rows, CancellationToken cToken) where T : IDocumentBasicMetadata
    {
        // Query, Sort, Folders and Collections stay null, so only the group and date filters apply
        // and the default order holds.
        return SearchAsync<T>(userId, new DocumentSearchRequest
        {
            Offset = offset,
            Rows = rows,
            Fields = fields,
            Filter = new DocumentSearchFilter
            {
                Groups = groupIds,
                LastVersionDate = lastVersionDate
            }
        }, cToken);
    }

    public Task<DocumentSearchResults<T>> SearchAsync<T>(string userId, DocumentSearchRequest request, CancellationToken cToken) where T : IDocumentBasicMetadata
    {
        return ExecuteAsync<DocumentSearchResults<T>>(userId, new RestRequest(SEARCH, Method.Post).AddJsonBody(request), cToken);
    }

    public Task MoveDocumentsAsync(string userId, string[] documentIds, string sourceCollectionId, string sourceFolderId,
        string targetCollectionId, string targetFolderId, CancellationToken cToken)
    {
        RestRequest request = new RestRequest(DOCUMENTS + "/move", Method.Post).AddJsonBody(new
        {
            Documents = documentIds,
            SourceCollection = sourceCollectionId,
            SourceFolder = sourceFolderId,
            TargetCollection = targetCollectionId,
            TargetFolder = targetFolderId
        });
        // No response type is given, because the move returns nothing to the caller.
        return ExecuteAsync(userId, request, cToken);
    }

    public Task<UploadDocumentResponse> UploadDocumentAsync(string userId, string fileName, string localPath, DateTime? versionDate,
        string collectionId, string folderId, CancellationToken cToken)
    {
        RestRequest request = new(DOCUMENTS, Method.Post);
        // The file is opened anew for each attempt, e.g. again after a token refresh.
        request.AddFile("file", () => streamWrapper.WrapUploadStream(File.OpenRead(localPath)), fileName);
        request.AddParameter("name", fileName);
        AddIfSet(request, "version-date", ToIsoDate(versionDate));
        AddIfSet(request, "collection", collectionId);
        AddIfSet(request, "folder", folderId);
        return ExecuteAsync<UploadDocumentResponse>(userId, request, cToken);
    }

    /// <summary>
    /// AddParameter makes a RestSharp GetOrPost parameter. In GetAsync it goes into the query
    /// string; in the POST upload it becomes a form field next to the file. Only null is skipped,
    /// so an empty string is still sent.
    /// </summary>
    private static void AddIfSet(RestRequest request, string name, string value)
    {
        if (value != null)
        {
            request.AddParameter(name, value);
        }
    }

    private static string ToIsoDate(DateTime? date)
    {
        // Null stays null, so AddIfSet drops the parameter. Otherwise the value is moved to UTC,
        // with an Unspecified kind counted as local, and written in the round-trip format ending
        // in Z.
        return date?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }
}
