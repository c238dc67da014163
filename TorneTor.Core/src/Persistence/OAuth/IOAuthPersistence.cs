/*
 * Declares asynchronous storage of OAuthInfo tokens for users, extending IUserSQLitePersistence. A
 * token is stored together with its user id, email and tenant id. It can then be loaded by user id
 * or by email plus tenant id, updated, listed or deleted, and each call takes a CancellationToken.
 */
using TorneTor.Persistence.OAuth;
using TorneTor.Rest.Clients.OAuth;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.OAuth
{
    public interface IOAuthPersistence : IUserSQLitePersistence
    {
        Task StoreOAuthDataAsync(string userId, string email, string tenantId, OAuthInfo token, CancellationToken cToken); 
        Task<OAuthInfo> LoadOAuthDataAsync(string userId, CancellationToken cToken);
        /// <summary>
        /// The overload is picked by argument count: one string is a user id, two strings are email
        /// then tenant id. Swapping email and tenantId still compiles.
        /// </summary>
        Task<OAuthInfo> LoadOAuthDataAsync(string email, string tenantId, CancellationToken cToken);
        /// <summary>
        /// Unlike the overload below, no user id is passed, only the token.
        /// </summary>
        Task UpdateOAuthDataAsync(OAuthInfo token, CancellationToken cToken);
        Task UpdateOAuthDataAsync(string userId, OAuthInfo token, CancellationToken cToken);
        Task DeleteUserOAuthDataAsync(string userId, CancellationToken cToken);
        /// <summary>
        /// Returns a sequence, so callers must handle zero or several records for one email.
        /// </summary>
        Task<IEnumerable<OAuthInfo>> GetOAuthDataForLoginAsync(string email, CancellationToken cToken);
        Task<IEnumerable<OAuthInfo>> GetAllOAuthDataAsync(CancellationToken cToken);
        Task<bool> UserExistsAsync(string userId, CancellationToken cToken);
    }
}
