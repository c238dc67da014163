namespace TorneTor.Rest.Clients.User;

public interface IUserSettingsRestClient
{
    /// <summary>
    /// The settings in effect for the user: the user's own value, else the tenant's.
    /// </summary>
    Task<IEnumerable<SettingData>> GetUserSettingsAsync(string userId, CancellationToken cToken);
}
