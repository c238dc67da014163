/*
 * Posts the two token grants to the sign-in server's token resource, each with the client's Basic
 * header. The typed response comes back unchecked, so the caller decides what its status means.
 */
using RestSharp;

namespace TorneTor.Rest.Clients.OAuth;

public class OAuthRestClient(IOAuthClientConfiguration configuration)
    : OAuthRestClientBase(configuration), IOAuthRestClient
{
    private const string REFRESH_TOKEN = "refresh_token";
    private const string TOKEN_EXCHANGE = "token_exchange";

    public Task<RestResponse<OAuthInfo>> RefreshTokenAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
    {
        RestRequest request = new(TOKEN_RESOURCE, Method.Post);
        AddAuthHeader(request);

        request.AddParameter("grant_type", REFRESH_TOKEN);
        request.AddParameter("refresh_token", oAuthInfo.RefreshToken);

        return PostAsync(request, cToken);
    }

    public Task<RestResponse<OAuthInfo>> SwapTokenAsync(OAuthInfo oAuthInfo, string targetUserId, CancellationToken cToken)
    {
        RestRequest request = new(TOKEN_RESOURCE, Method.Post);
        AddAuthHeader(request);

        request.AddParameter("grant_type", TOKEN_EXCHANGE);
        // The current access token, not the refresh token, is the subject traded for the target
        // user's token set.
        request.AddParameter("subject_token", oAuthInfo.AccessToken);
        request.AddParameter("user_id", targetUserId);

        return PostAsync(request, cToken);
    }

    private async Task<RestResponse<OAuthInfo>> PostAsync(RestRequest request, CancellationToken cToken)
    {
        // BaseUrl goes on the shared options before CreateClient, because the client takes the
        // options when built; each call makes and disposes its own client.
        _options.BaseUrl = new Uri(_configuration.BaseAddress);
        using RestClient client = CreateClient();
        return await client.ExecutePostAsync<OAuthInfo>(request, cToken);
    }
}
