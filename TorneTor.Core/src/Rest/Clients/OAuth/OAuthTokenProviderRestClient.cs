/*
 * Exchanges an authorization code for OAuth tokens with a form POST to the "token" endpoint, using
 * the base class's auth header, options and response validation.
 */
using TorneTor.Utils;
using RestSharp;

namespace TorneTor.Rest.Clients.OAuth;

public class OAuthTokenProviderRestClient(IOAuthClientConfiguration configuration)
    : OAuthRestClientBase(configuration), IOAuthTokenProvider
{
    private const string AUTHORIZATION_CODE = "authorization_code";

    public async Task<OAuthInfo> GetOAuthTokenForCodeAsync(string code, CancellationToken cToken)
    {
        RestRequest request = new("token", Method.Post);
        AddAuthHeader(request);

        request.AddParameter("grant_type", AUTHORIZATION_CODE);
        request.AddParameter("redirect_uri", _configuration.RedirectUri);
        request.AddParameter("code", code);

        // The base URL is written into the shared options before CreateClient, so the new client
        // is built against the configured address.
        _options.BaseUrl = new Uri(_configuration.BaseAddress);
        using RestClient client = CreateClient();

        RestResponse<OAuthInfo> result = await client.ExecutePostAsync<OAuthInfo>(request, cToken);
        ValidateResponseIsOk(result);
        return result.Data!;
    }
}
