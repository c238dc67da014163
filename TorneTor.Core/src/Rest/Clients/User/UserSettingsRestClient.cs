/*
 * Fetches the "user-settings" list under the given user's id, reads the JSON array into a List,
 * and returns it as an IEnumerable of SettingData.
 */
using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients.User;

public class UserSettingsRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), IUserSettingsRestClient
{
    public async Task<IEnumerable<SettingData>> GetUserSettingsAsync(string userId, CancellationToken cToken)
    {
        return await ExecuteAsync<List<SettingData>>(userId, new RestRequest("user-settings"), cToken);
    }
}
