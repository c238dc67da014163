/*
 * Gets, creates, updates and deletes a public link under one route that the subclass passes in.
 * Get and create address the item by its type and id; update and delete address the link by its
 * own id. Every call goes through RestClientBase, which adds the user's token and retries once
 * after a 401.
 */
using TorneTor.Model.Registry;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using RestSharp;

namespace TorneTor.Rest.Clients.PublicLink;

/// <summary>
/// Download and upload links are kept the same way, under their own route.
/// </summary>
public abstract class LinkRestClientBase(string route, IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler)
{
    public async Task<Link> GetLinkAsync(string userId, RegistryType itemType, string itemId, CancellationToken cToken)
    {
        try
        {
            return await ExecuteAsync<Link>(userId, ItemRequest(itemType, itemId, Method.Get), cToken);
        }
        catch (NotFoundException)
        {
            // A 404 means the item has no link; every other error still throws.
            return null;
        }
    }

    public Task<Link> CreateLinkAsync(string userId, RegistryType itemType, string itemId, LinkAccessControl linkAccessControl, CancellationToken cToken)
    {
        // The body is serialized with the kebab-case options, so ExpiryDate goes out as
        // "expiry-date".
        return ExecuteAsync<Link>(userId, ItemRequest(itemType, itemId, Method.Post).AddJsonBody(linkAccessControl), cToken);
    }

    public Task<Link> UpdateLinkAsync(string userId, string linkId, LinkAccessControl linkAccessControl, CancellationToken cToken)
    {
        return ExecuteAsync<Link>(userId, LinkRequest(linkId, Method.Put).AddJsonBody(linkAccessControl), cToken);
    }

    public Task DeleteLinkAsync(string userId, string linkId, CancellationToken cToken)
    {
        return ExecuteAsync(userId, LinkRequest(linkId, Method.Delete), cToken);
    }

    /// <summary>
    /// The item type on the wire: "document", "folder" or "collection".
    /// </summary>
    private RestRequest ItemRequest(RegistryType itemType, string itemId, Method method)
    {
        // The enum name is lowercased; for a folder on the "links" route the path becomes
        // links/folder/<itemId>.
        return new RestRequest(route + "/{itemType}/{itemId}", method)
            .AddUrlSegment("itemType", itemType.ToString().ToLowerInvariant())
            .AddUrlSegment("itemId", itemId);
    }

    private RestRequest LinkRequest(string linkId, Method method)
    {
        return new RestRequest(route + "/{id}", method).AddUrlSegment("id", linkId);
    }
}
