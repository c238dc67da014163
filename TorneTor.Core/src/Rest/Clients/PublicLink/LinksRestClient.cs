/*
 * Lists the links a user made through the shared request path, optionally filtered to one item.
 */
using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients.PublicLink;

public class LinksRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), ILinksRestClient
{
    public async Task<IEnumerable<Link>> GetLinksAsync(string userId, string itemId, CancellationToken cToken)
    {
        RestRequest request = new("links");
        // A null item id leaves out the item-id query, so the user's links come back unfiltered.
        if (itemId != null)
        {
            request.AddQueryParameter("item-id", itemId);
        }

        // An empty response body deserializes to null, not to an empty list.
        return await ExecuteAsync<List<Link>>(userId, request, cToken);
    }
}
