using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Signs users in from OAuth credentials and resolves the tenant data that comes with the
    /// login.
    /// </summary>
    public interface ILoginResource
    {
        /// <summary>
        /// Login the user using the given <see cref="OAuthInfo"/>.
        /// </summary>
        Task<UserLoginTenantInfo> LoginAsync(OAuthInfo oAuthInfo, CancellationToken cToken);

        /// <summary>
        /// Re-authenticates the given user with new OAuth credentials.
        /// </summary>
        Task<bool> ReAuthForCredentialsAsync(OAuthInfo newOAuthInfo, UserData loginUserData, CancellationToken cToken);

        /// <summary>
        /// Returns the tenant information for the given credentials.
        /// </summary>
        Task<UserLoginTenantInfo> FetchTenantInformationAsync(OAuthInfo oAuthInfo, CancellationToken cToken);

        /// <summary>
        /// Receives the tenant list together with the id of the default tenant.
        /// </summary>
        Task<bool> SetupTenantsAsync(OAuthInfo userOAuthInfo, string defaultTenantId, TenantData[] tenants, CancellationToken cToken);
    }
}
