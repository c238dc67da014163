/*
 * Works out which user ids a logout covers, then deletes their data through the user deletion
 * resource and reports success as a bool. LogoutAllAsync and LogoutByEmailAsync each gather ids
 * from both stored accounts and stored OAuth tokens inside one executor invocation, then hand the
 * merged list to LogoutAsync. LogoutByIdAsync skips that lookup. LogoutAsync raises OnUserLogout
 * only after deletion reports success, and it disposes any progress window it opened whether
 * deletion succeeds, fails or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using log4net;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Signs users out: their tenant folders, tokens and data are deleted (with a progress window
    /// when the UI has set one up). The users of a login are all its accounts and any token stored
    /// for it.
    /// </summary>
    public class LogoutResource : ILogoutResource
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LogoutResource));

        private readonly IDbExecutor _dbExecutor;
        private readonly IUserDeletionResource _userDeletionResource;

        /// <summary>
        /// Raised with the logged-out ids only when DeleteUsersAsync returned true; a false result
        /// or an exception skips it.
        /// </summary>
        public event Action<string[]> OnUserLogout;

        public LogoutResource(IDbExecutor dbExecutor, IUserDeletionResource userDeletionResource)
        {
            _dbExecutor = dbExecutor;
            _userDeletionResource = userDeletionResource;
        }

        public async Task<bool> LogoutAllAsync(CancellationToken cToken)
        {
            // Both lookups run inside a single executor invocation, and UserIdsOf merges the ids
            // they return.
            var userIds = await _dbExecutor.InvokeAsync<IUserPersistence, IOAuthPersistence, string[]>(async (userPersistence, oAuthPersistence, token) =>
            {
                var users = await userPersistence.LoadAllUsersAsync(token);
                var oAuths = await oAuthPersistence.GetAllOAuthDataAsync(token);
                return UserIdsOf(users, oAuths);
            }, cToken);
            return await this.LogoutAsync(userIds, cToken);
        }

        public async Task<bool> LogoutByEmailAsync(string email, CancellationToken cToken)
        {
            var userIds = await _dbExecutor.InvokeAsync<IUserPersistence, IOAuthPersistence, string[]>(async (userPersistence, oAuthPersistence, token) =>
            {
                var users = await userPersistence.LoadByEmailAsync(email, token);
                var oAuths = await oAuthPersistence.GetOAuthDataForLoginAsync(email, token);
                return UserIdsOf(users, oAuths);
            }, cToken);
            return await this.LogoutAsync(userIds, cToken);
        }

        public Task<bool> LogoutByIdAsync(string userId, CancellationToken cToken)
        {
            // There is no lookup here: the id is passed on as is, even if no account or token is
            // stored for it.
            return this.LogoutAsync([userId], cToken);
        }

        public async Task<bool> LogoutAsync(string[] userIds, CancellationToken cToken)
        {
            _logger.Info($"Logging out {userIds.Length} user(s): {string.Join(", ", userIds)}");
            // This is null when the UI has not set ShowProgressWindow; the null-conditional
            // dispose below then does nothing.
            var progressBeacon = Notifications.ShowProgressWindow?.Invoke(Messages.Logout, Messages.LogoutProgressMessageCheckingLocks);
            try
            {
                // A false result ends the logout here, so OnUserLogout is not raised.
                if (!await _userDeletionResource.DeleteUsersAsync(userIds, progressBeacon, false, cToken))
                {
                    _logger.Warn("Logout did not complete: the users' folders could not be deleted.");
                    return false;
                }

                OnUserLogout?.Invoke(userIds);
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including a cancellation through cToken, is logged and turned
                // into false rather than propagated.
                _logger.Error("Logout failed.", e);
                return false;
            }
            finally
            {
                progressBeacon?.Dispose();
            }
        }

        private static string[] UserIdsOf(IEnumerable<UserData> users, IEnumerable<OAuthInfo> oAuths)
        {
            // Union drops duplicates, so a user with both an account and a token appears once; for
            // example, accounts {a, b} and tokens {b, c} give [a, b, c].
            return users.Select(u => u.Id).Union(oAuths.Select(o => o.UserId)).ToArray();
        }
    }
}
