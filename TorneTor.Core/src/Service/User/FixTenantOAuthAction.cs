/*
 * Repairs a user whose stored OAuth token returned another account's data. A replacement token is
 * obtained from the REST OAuth client, validated, tagged with the expected user id and persisted.
 * Then any local folder for the tenant recorded under that user id is deleted, and tenant data is
 * synced again with the new token. Finally the logged-in user data is fetched with that token and
 * returned to the caller. The caller supplies the user persistence, so the tenant sync runs
 * against it rather than against one resolved here.
 */
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource;
using TorneTor.Resource.Tenants;
using TorneTor.Rest;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.User
{
    public class FixTenantOAuthAction : IFixTenantOAuthAction
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UserStatusService));

        private readonly IOAuthPersistence _oAuthPersistence;
        private readonly IUserRestClient _userRestClient;
        private readonly IOAuthRestClient _oAuthRestClient;
        private readonly FileSystemResource _fileSystemResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ITenantSyncResource _tenantSyncResource;

        [Inject]
        public FixTenantOAuthAction(IOAuthPersistence oAuthPersistence, IRegistryPersistence registryPersistence, IUserRestClient userRestClient,
            IOAuthRestClient oAuthRestClient, FileSystemResource fileSystemResource, ITenantSyncResource syncResource)
        {
            _oAuthPersistence = oAuthPersistence;
            _userRestClient = userRestClient;
            _oAuthRestClient = oAuthRestClient;
            _fileSystemResource = fileSystemResource;
            _registryPersistence = registryPersistence;
            _tenantSyncResource = syncResource;
        }

        public async Task<ExtendedUserData> ExecuteAsync(IUserPersistence userPersistence, OAuthInfo oAuthInfo, string userId, CancellationToken cToken)
        {
            _logger.WarnFormat("OAuth info in db does not match expected user '{0}'. Updating OAuth info.", userId);

            // The token is stored before the tenant is touched, so the folder removal and the
            // resync both work with the replacement token.
            var tokenForUser = await FixOAuthTokenAsync(oAuthInfo, userId, cToken);
            await FixSyncedDataAsync(userPersistence, userId, tokenForUser, cToken);
            return await _userRestClient.GetLoggedInUserDataAsync(tokenForUser, cToken);
        }

        private async Task FixSyncedDataAsync(IUserPersistence userPersistence, string userId, OAuthInfo tokenForUser, CancellationToken cToken)
        {
            await RemoveInvalidTenantAsync(userId, cToken);
            await _tenantSyncResource.UpdateTenantDataAsync(userPersistence, tokenForUser, cToken);
        }

        private async Task<OAuthInfo> FixOAuthTokenAsync(OAuthInfo oAuthInfo, string userId, CancellationToken cToken)
        {
            var tokenForUser = (await _oAuthRestClient.SwapTokenAsync(oAuthInfo, userId, cToken)).Data;
            Validator.ValidateOAuthInfo(tokenForUser);
            // The swapped token's user id is overwritten with the expected one before it is
            // persisted, so the stored entry stays tied to that user.
            tokenForUser.UserId = userId;

            await _oAuthPersistence.UpdateOAuthDataAsync(tokenForUser, cToken);

            return tokenForUser;
        }

        private async Task RemoveInvalidTenantAsync(string invalidUserId, CancellationToken cToken)
        {
            var tenant = await _registryPersistence.LoadTenantForUserAsync(invalidUserId, cToken);
            // No tenant is registered for this user, so there is nothing to delete; the resync in
            // FixSyncedDataAsync still runs.
            if (tenant == null)
            {
                return;
            }

            await _fileSystemResource.DeleteFolderAsync(tenant, cToken);
        }
    }
}
