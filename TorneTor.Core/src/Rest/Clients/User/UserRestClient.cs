/*
 * Reads user records from the "users" resource. The logged-in user comes from "users/me" with a
 * raw OAuth token; other users are read by id under the acting user's id. Both lookups of another
 * user turn a 404 into null, so callers test for null instead of catching NotFoundException, while
 * every other failure still throws.
 */
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Exceptions;
using RestSharp;

namespace TorneTor.Rest.Clients.User;

public class UserRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), IUserRestClient
{
    /// <summary>
    /// Template whose {id} segment is filled on each request with the other user's id.
    /// </summary>
    private const string USER = "users/{id}";

    public async Task<ExtendedUserData> GetLoggedInUserDataAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
    {
        return Deserialize<ExtendedUserData>(await ExecuteAsync(oAuthInfo, new RestRequest("users/me"), cToken));
    }

    public async Task<BaseUserData> GetUserDataAsync(string userId, string otherUserId, CancellationToken cToken)
    {
        try
        {
            return await ExecuteAsync<BaseUserData>(userId, new RestRequest(USER).AddUrlSegment("id", otherUserId), cToken);
        }
        catch (NotFoundException)
        {
            return null;
        }
    }

    public async Task<FullUserData> GetUserDataFieldAsync(string userId, string otherUserId, string field, CancellationToken cToken)
    {
        try
        {
            // The fields parameter names the extra part to fill, e.g. groups for
            // FullUserData.Groups.
            RestRequest request = new RestRequest(USER).AddUrlSegment("id", otherUserId).AddQueryParameter("fields", field);
            return await ExecuteAsync<FullUserData>(userId, request, cToken);
        }
        catch (NotFoundException)
        {
            return null;
        }
    }
}
