namespace TorneTor.Rest.Clients.Tenant;

public interface ITenantSettingsRestClient
{
    /// <summary>
    /// The settings of the user's tenant.
    /// </summary>
    Task<IEnumerable<SettingData>> GetTenantSettingsAsync(string userId, CancellationToken cToken);
}
