/*
 * Issues GET and POST requests on the collections list endpoint for a given user, varying only the
 * query parameters. Every list call funnels into the private GetCollectionsAsync, which
 * deserializes a List<Collection> and returns it as an enumerable. CreateCollectionAsync posts the
 * name and returns the collection it gets back.
 */
using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients.Collections;

public class CollectionsRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), ICollectionsRestClient
{
    private const string COLLECTIONS = "collections";

    public Task<IEnumerable<Collection>> GetCollectionsAsync(string userId, CancellationToken cToken)
    {
        return GetCollectionsAsync(userId, new RestRequest(COLLECTIONS), cToken);
    }

    public Task<IEnumerable<Collection>> GetCollectionsAsync(string userId, IEnumerable<string> collectionIds, bool includePublic, CancellationToken cToken)
    {
        // include-public is always sent. ids is added whenever collectionIds is non-null, so
        // ["a","b"] gives ids=a,b and an empty sequence still sends ids with an empty value.
        RestRequest request = new RestRequest(COLLECTIONS).AddQueryParameter("include-public", includePublic);
        if (collectionIds != null)
        {
            request.AddQueryParameter("ids", string.Join(",", collectionIds));
        }

        return GetCollectionsAsync(userId, request, cToken);
    }

    public async Task<IEnumerable<string>> GetCollectionIdsAsync(string userId, bool includePublic, CancellationToken cToken)
    {
        RestRequest request = new RestRequest(COLLECTIONS).AddQueryParameter("include-public", includePublic);
        // The Select is deferred: the ids are projected from the already downloaded list only when
        // the caller enumerates them.
        return (await GetCollectionsAsync(userId, request, cToken)).Select(c => c.Id);
    }

    public Task<IEnumerable<Collection>> GetCollectionsByGroupAsync(string userId, string groupId, CancellationToken cToken)
    {
        return GetCollectionsAsync(userId, new RestRequest(COLLECTIONS).AddQueryParameter("group", groupId), cToken);
    }

    public Task<IEnumerable<Collection>> GetCollectionsByNameAsync(string userId, string name, CancellationToken cToken)
    {
        return GetCollectionsAsync(userId, new RestRequest(COLLECTIONS).AddQueryParameter("name", name), cToken);
    }

    public Task<Collection> CreateCollectionAsync(string userId, string name, CancellationToken cToken)
    {
        return ExecuteAsync<Collection>(userId, new RestRequest(COLLECTIONS, Method.Post).AddJsonBody(new { Name = name }), cToken);
    }

    private async Task<IEnumerable<Collection>> GetCollectionsAsync(string userId, RestRequest request, CancellationToken cToken)
    {
        // Awaiting here lets the List<Collection> be returned as IEnumerable<Collection>; a
        // Task<List<Collection>> cannot be returned as Task<IEnumerable<Collection>> directly.
        return await ExecuteAsync<List<Collection>>(userId, request, cToken);
    }
}
