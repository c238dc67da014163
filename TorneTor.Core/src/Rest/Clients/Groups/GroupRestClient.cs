/*
 * Fetches one group by id on behalf of a user through the shared request path of RestClientBase,
 * which adds the user's token.
 */
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Exceptions;
using RestSharp;

namespace TorneTor.Rest.Clients.Groups;

public class GroupRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), IGroupRestClient
{
    public async Task<Group> GetGroupAsync(string userId, string groupId, CancellationToken cToken)
    {
        try
        {
            return await ExecuteAsync<Group>(userId, new RestRequest("groups/{id}").AddUrlSegment("id", groupId), cToken);
        }
        catch (NotFoundException)
        {
            // A 404 becomes null; 401, 403 and every other error still throw.
            return null;
        }
    }
}
