/*
 * Builds RestSharp requests against a single collection and its document membership, filling the
 * {id} and {documentId} URL segments. It runs them through the base class's ExecuteAsync on behalf
 * of the given user. Reads, rename, delete, erase and membership calls map to GET, PUT, DELETE and
 * POST on two path templates. CollectionExistsAsync and GetCollectionActiveRight reuse the same
 * GET as GetCollectionAsync.
 */
using TorneTor.Model.Registry;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using RestSharp;

namespace TorneTor.Rest.Clients.Collections;

public class CollectionRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), ICollectionRestClient
{
    private const string COLLECTION = "collections/{id}";
    private const string COLLECTION_DOCUMENT = "collections/{id}/documents/{documentId}";

    public Task<Collection> GetCollectionAsync(string userId, string collectionId, CancellationToken cToken)
    {
        return ExecuteAsync<Collection>(userId, CollectionRequest(COLLECTION, collectionId, Method.Get), cToken);
    }

    public Task<Collection> GetCollectionAsync(string userId, string collectionId, string fields, CancellationToken cToken)
    {
        // The fields value is added as given, so its format is whatever the server expects;
        // otherwise this is the plain GET.
        RestRequest request = CollectionRequest(COLLECTION, collectionId, Method.Get).AddQueryParameter("fields", fields);
        return ExecuteAsync<Collection>(userId, request, cToken);
    }

    public async Task<bool> CollectionExistsAsync(string userId, string collectionId, CancellationToken cToken)
    {
        try
        {
            // Only a NotFoundException becomes false; any other exception propagates to the
            // caller.
            await ExecuteAsync(userId, CollectionRequest(COLLECTION, collectionId, Method.Get), cToken);
            return true;
        }
        catch (NotFoundException)
        {
            return false;
        }
    }

    public async Task<RegistryRight> GetCollectionActiveRight(string userId, string collectionId, CancellationToken cToken)
    {
        // The whole collection is fetched and only Right is kept; the rest of the response is
        // discarded.
        return (await GetCollectionAsync(userId, collectionId, cToken)).Right;
    }

    public Task RenameCollectionAsync(string userId, string collectionId, string newName, CancellationToken cToken)
    {
        // Appending to the template keeps the {id} segment, which gives collections/{id}/name.
        RestRequest request = CollectionRequest(COLLECTION + "/name", collectionId, Method.Put).AddJsonBody(new { Name = newName });
        return ExecuteAsync(userId, request, cToken);
    }

    public Task DeleteCollectionAsync(string userId, string collectionId, CancellationToken cToken)
    {
        return ExecuteAsync(userId, CollectionRequest(COLLECTION, collectionId, Method.Delete), cToken);
    }

    public Task<EraseResponse> EraseCollectionAsync(string userId, string collectionId, bool ignoreChildren, CancellationToken cToken)
    {
        // This is the same DELETE as DeleteCollectionAsync, told apart by erase=true;
        // ignore-children is sent whether it is true or false.
        RestRequest request = CollectionRequest(COLLECTION, collectionId, Method.Delete)
            .AddQueryParameter("erase", true)
            .AddQueryParameter("ignore-children", ignoreChildren);
        return ExecuteAsync<EraseResponse>(userId, request, cToken);
    }

    public Task<CollectionDocumentResponse> AddDocumentToCollectionAsync(string userId, string documentId, string collectionId, CancellationToken cToken)
    {
        // With collection c1 and document d7 the path becomes collections/c1/documents/d7.
        RestRequest request = CollectionRequest(COLLECTION_DOCUMENT, collectionId, Method.Post).AddUrlSegment("documentId", documentId);
        return ExecuteAsync<CollectionDocumentResponse>(userId, request, cToken);
    }

    public Task<CollectionDocumentResponse> RemoveDocumentFromCollectionAsync(string userId, string documentId, string collectionId, CancellationToken cToken)
    {
        RestRequest request = CollectionRequest(COLLECTION_DOCUMENT, collectionId, Method.Delete).AddUrlSegment("documentId", documentId);
        return ExecuteAsync<CollectionDocumentResponse>(userId, request, cToken);
    }

    private static RestRequest CollectionRequest(string resource, string collectionId, Method method)
    {
        // Every request in this class is built here, so each one carries the {id} segment.
        return new RestRequest(resource, method).AddUrlSegment("id", collectionId);
    }
}
