/*
 * Manages per-user OAuth data kept in a store the caller passes in, and uses the injected REST
 * client only to swap tokens. EnsureTokenForAsync stores the given OAuth info directly when it
 * already belongs to the user. Otherwise, if the store holds nothing for that user, it swaps the
 * info for one issued to the user, validates the result and stores that. The remaining public
 * methods read from the store by user id, by email and tenant, or by login, or by scanning every
 * record for an access token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.OAuth;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using Ninject;
using RestSharp;

namespace TorneTor.Resource
{
    public class OAuthResource
    {
        private readonly IOAuthRestClient _oAuthRestClient;

        [Inject]
        public OAuthResource(IOAuthRestClient oAuthRestClient)
        {
            this._oAuthRestClient = oAuthRestClient;
        }

        public Task EnsureTokenForAsync(IOAuthPersistence oAuthPersistence, UserData userData, OAuthInfo oAuthInfo, CancellationToken cToken)
        {
            // Unpacks the user's id, email and tenant into the string-based overload.
            return this.EnsureTokenForAsync(oAuthPersistence, userData.Id, userData.Email, userData.TenantId, oAuthInfo, cToken);
        }

        public async Task EnsureTokenForAsync(IOAuthPersistence oAuthPersistence, string userId, string userEmail, string tenantId, OAuthInfo oAuthInfo, CancellationToken cToken)
        {
            // Info already issued to this user is stored without a swap.
            if (oAuthInfo.UserId == userId)
            {
                await this.StoreOAuthDataAsync(oAuthPersistence, userEmail, userId, tenantId, oAuthInfo, cToken);
                return;
            }

            // When the info belongs to another user, a swap happens only if the store has no entry
            // for userId. An existing entry is kept as it is, and the passed info is not stored.
            if (!await this.HasOAuthInfoAsync(oAuthPersistence, userId, cToken))
            {
                await this.SwapAsync(oAuthPersistence, oAuthInfo, userEmail, userId, tenantId, cToken);
            }
        }

        private async Task SwapAsync(IOAuthPersistence oAuthPersistence, OAuthInfo oAuthInfo, string email, string userId, string tenantId, CancellationToken cToken)
        {
            var response = await this._oAuthRestClient.SwapTokenAsync(oAuthInfo, userId, cToken);
            // The swapped data is checked before it reaches the store.
            Validator.ValidateOAuthInfo(response.Data);
            await this.StoreOAuthDataAsync(oAuthPersistence, email, userId, tenantId, response.Data, cToken);
        }

        private Task StoreOAuthDataAsync(IOAuthPersistence oAuthPersistence, string email, string userId, string tenantId, OAuthInfo oAuthInfo, CancellationToken cToken)
        {
            return oAuthPersistence.StoreOAuthDataAsync(userId, email, tenantId, oAuthInfo, cToken);
        }

        private async Task<bool> HasOAuthInfoAsync(IOAuthPersistence oAuthPersistence, string userId, CancellationToken cToken)
        {
            // Presence is judged by whether the id-based load returns non-null.
            return await this.LoadOAuthInfoAsync(oAuthPersistence, userId, cToken) != null;
        }

        public Task<OAuthInfo> LoadOAuthInfoAsync(IOAuthPersistence oAuthPersistence, string userId, CancellationToken cToken)
        {
            return oAuthPersistence.LoadOAuthDataAsync(userId, cToken);
        }

        public Task<OAuthInfo> LoadOAuthInfoAsync(IOAuthPersistence oAuthPersistence, string email, string tenant, CancellationToken cToken)
        {
            return oAuthPersistence.LoadOAuthDataAsync(email, tenant, cToken);
        }

        public async Task<OAuthInfo> LoadOAuthDataByAccessTokenAsync(IOAuthPersistence oAuthPersistence,
            string accessToken, CancellationToken cToken)
        {
            // Loads every record and returns the first whose AccessToken matches exactly, or null
            // if none matches. The cost grows with the size of the store.
            return (await oAuthPersistence.GetAllOAuthDataAsync(cToken)).FirstOrDefault(oauth => oauth.AccessToken == accessToken);
        }

        public Task<IEnumerable<OAuthInfo>> GetOAuthDataForLoginAsync(IOAuthPersistence oAuthPersistence, string login, CancellationToken cToken)
        {
            return oAuthPersistence.GetOAuthDataForLoginAsync(login, cToken);
        }
    }
}
