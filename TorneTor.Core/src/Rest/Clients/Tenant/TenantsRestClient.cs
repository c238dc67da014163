/*
 * Fetches the "tenants" resource using the OAuth token passed in, not a stored user's id, and
 * turns the answer into a TenantResponse.
 */
using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients.Tenant;

public class TenantsRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), ITenantsRestClient
{
    public async Task<TenantResponse> GetTenantsAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
    {
        return Deserialize<TenantResponse>(await ExecuteAsync(oAuthInfo, new RestRequest("tenants"), cToken));
    }
}
