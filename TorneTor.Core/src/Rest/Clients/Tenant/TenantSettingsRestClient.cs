/*
 * Reads the on/off settings of the user's tenant through the shared request path, which adds the
 * user's token.
 */
using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients.Tenant;

public class TenantSettingsRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), ITenantSettingsRestClient
{
    public async Task<IEnumerable<SettingData>> GetTenantSettingsAsync(string userId, CancellationToken cToken)
    {
        // An empty response body yields null rather than an empty list.
        return await ExecuteAsync<List<SettingData>>(userId, new RestRequest("tenant-settings"), cToken);
    }
}
