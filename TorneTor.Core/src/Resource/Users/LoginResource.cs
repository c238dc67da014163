using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Resource.Tenants;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using log4net;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Signs a user in with the token the login page's code was exchanged for: the token is stored
    /// for the signed-in account, and every chosen tenant gets its account, a token of its own
    /// (exchanged from the sign-in's token), its registry entry and its tenant row.
    /// </summary>
    public class LoginResource : ILoginResource
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LoginResource));

        private readonly IDbExecutor _dbExecutor;
        private readonly IUserRestClient _userRestClient;
        private readonly ITenantSyncResource _tenantSyncResource;
        private readonly OAuthResource _oAuthResource;

        public LoginResource(IDbExecutor dbExecutor, IUserRestClient userRestClient, ITenantSyncResource tenantSyncResource, OAuthResource oAuthResource)
        {
            _dbExecutor = dbExecutor;
            _userRestClient = userRestClient;
            _tenantSyncResource = tenantSyncResource;
            _oAuthResource = oAuthResource;
        }

        public async Task<UserLoginTenantInfo> LoginAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
        {
            var tenantInfo = await this.FetchTenantInformationAsync(oAuthInfo, cToken);
            if (tenantInfo.HasAddedTenants && !await this.SetupTenantsAsync(oAuthInfo, tenantInfo.DefaultTenantId, tenantInfo.AddedTenants, cToken))
            {
                return new UserLoginTenantInfo([], tenantInfo.DuplicateTenants, tenantInfo.DefaultTenantId);
            }

            return tenantInfo;
        }

        public async Task<bool> ReAuthForCredentialsAsync(OAuthInfo newOAuthInfo, UserData loginUserData, CancellationToken cToken)
        {
            try
            {
                newOAuthInfo.UserId = loginUserData.Id;
                newOAuthInfo.Email = loginUserData.Email;

                // Every account of this login gets a new token: the signed-in account this one, the
                // others one exchanged from it.
                await _dbExecutor.TransactionalAsync<IUserPersistence, IOAuthPersistence>(async (userPersistence, oAuthPersistence, token) =>
                {
                    foreach (var user in await userPersistence.LoadByEmailAsync(loginUserData.Email, token))
                    {
                        await oAuthPersistence.DeleteUserOAuthDataAsync(user.Id, token);
                        await _oAuthResource.EnsureTokenForAsync(oAuthPersistence, user, newOAuthInfo, token);
                    }
                }, cToken);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"Re-authentication of user {loginUserData.Id} failed.", e);
                return false;
            }
        }

        /// <summary>
        /// A tenant in which an account is already stored (this sign-in's or another) is a
        /// duplicate; the others are added.
        /// </summary>
        public async Task<UserLoginTenantInfo> FetchTenantInformationAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
        {
            // The token endpoint does not name the user: the account it was issued to is asked for.
            var loginUser = await _userRestClient.GetLoggedInUserDataAsync(oAuthInfo, cToken);
            oAuthInfo.UserId = loginUser.Id;
            oAuthInfo.Email = loginUser.Email;

            var tenantResponse = await _tenantSyncResource.FetchAvailableTenantsAsync(oAuthInfo, cToken);

            var addedTenants = new List<TenantData>();
            var duplicateTenants = new List<TenantData>();
            await _dbExecutor.ExecuteAsync<IUserPersistence>(async (userPersistence, token) =>
            {
                foreach (var tenant in tenantResponse.Tenants)
                {
                    if ((await userPersistence.LoadByTenantIdAsync(tenant.Id, token)).Any())
                    {
                        duplicateTenants.Add(tenant);
                    }
                    else
                    {
                        addedTenants.Add(tenant);
                    }
                }
            }, cToken);

            _logger.Info($"Login of user {loginUser.Id}: {addedTenants.Count} tenant(s) to add, {duplicateTenants.Count} already added.");
            return new UserLoginTenantInfo(addedTenants.ToArray(), duplicateTenants.ToArray(), tenantResponse.DefaultTenantId);
        }

        /// <summary>
        /// The sign-in's token is stored first, for the account it was issued to: the tenants'
        /// tokens are exchanged from it. The account in the default tenant becomes the default one,
        /// else the account of the first tenant.
        /// </summary>
        public async Task<bool> SetupTenantsAsync(OAuthInfo userOAuthInfo, string defaultTenantId, TenantData[] tenants, CancellationToken cToken)
        {
            try
            {
                var loginUser = await _userRestClient.GetLoggedInUserDataAsync(userOAuthInfo, cToken);
                userOAuthInfo.UserId = loginUser.Id;
                userOAuthInfo.Email = loginUser.Email;

                await _dbExecutor.TransactionalAsync<IOAuthPersistence>((oAuthPersistence, token) =>
                {
                    return _oAuthResource.EnsureTokenForAsync(oAuthPersistence, loginUser.Id, loginUser.Email, loginUser.TenantId, userOAuthInfo, token);
                }, cToken);

                foreach (var tenant in tenants)
                {
                    await _tenantSyncResource.EnsureTenantAllDataAvailableAsync(tenant, cToken);
                }

                var defaultUser = (tenants.FirstOrDefault(t => t.Id == defaultTenantId) ?? tenants.FirstOrDefault())?.User;
                if (defaultUser != null)
                {
                    await _dbExecutor.ExecuteAsync<IUserPersistence>((userPersistence, token) =>
                    {
                        return userPersistence.SetAsDefaultAsync(defaultUser.Id, defaultUser.Email, token);
                    }, cToken);
                }

                _logger.Info($"Set up {tenants.Length} tenant(s) for user {loginUser.Id}.");
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.Error("Setting up the tenants of the login failed.", e);
                return false;
            }
        }
    }
}
