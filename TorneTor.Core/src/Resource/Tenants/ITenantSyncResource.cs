using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;

namespace TorneTor.Resource.Tenants;

/// <summary>
/// SyncAllTenantsAsync runs the fetch, prepare and sync steps in that order.
/// </summary>
public interface ITenantSyncResource
{
    /// <summary>
    /// <code>FetchAvailableTenantsAsync</code> -> <code>PrepareTenantsToBeSyncedAsync</code> -> <code>SyncTenantsAsync</code>
    /// </summary>
    Task SyncAllTenantsAsync(CancellationToken cToken);

    /// <summary>
    /// Syncs a given tenant.
    /// Creates required registry entries, syncs all top-level folders shared with user.
    /// </summary>
    Task SyncTenantAsync(UserData userData, CancellationToken cToken);

    /// <summary> Syncs a given tenant. </summary>
    /// <param name="tenantId"> The tenant to sync. </param>
    Task SyncTenantAsync(string tenantId, CancellationToken cToken);

    /// <returns>
    /// The user's tenant name, or <b>null</b>, if not found.
    /// </returns>
    Task<string?> GetTenantNameForUserId(string userId, CancellationToken cToken);

    /// <summary>
    /// Fetches updated data of all synced tenants from service
    /// Updates resolved conflicts on those tenants
    /// Or removes local tenants if no longer available
    /// </summary>
    /// <exception cref="UnauthorizedException">If request was rejected by the remote.</exception>
    Task UpdateTenantDataAsync(IUserPersistence persistence, OAuthInfo? oAuthInfo, CancellationToken cToken);

    /// <summary>
    /// Checks & updates user and groups data for a specific tenant
    /// </summary>
    Task EnsureTenantAllDataAvailableAsync(TenantData tenantData, CancellationToken cToken);

    /// <summary>
    /// Fetches all available tenants for user AND any '_admin' owned collections
    /// </summary>
    /// <returns>Tenants available for user and _admin</returns>
    Task<TenantResponse> FetchAvailableTenantsAsync(OAuthInfo oAuthInfo, CancellationToken cToken);

    /// <summary>
    /// Unlike FetchAvailableTenantsAsync, this takes no OAuthInfo.
    /// </summary>
    Task<UserTenantResponse[]> FetchAllAvailableUserTenantsAsync(CancellationToken cToken);
}
