using TorneTor.Rest.Clients.OAuth;

namespace TorneTor.Rest.Clients.Tenant;

public interface ITenantsRestClient
{
    /// <summary>
    /// Every tenant the token's sign-in (e-mail) has an account in; the token need not be stored
    /// yet.
    /// </summary>
    Task<TenantResponse> GetTenantsAsync(OAuthInfo oAuthInfo, CancellationToken cToken);
}
