/*
 * For each stored OAuth token, refreshes the matching user's role and status from the server.
 * Users already stored as inactive or guest are skipped. Other users are fetched with their own
 * token, and if the server reports a different user id, the token is repaired through the fix
 * action inside a database executor call. Role and status are written back only when one of them
 * changed. Connection errors mark the tracker disconnected, while unauthorized and other REST
 * client errors are only logged, so one user's failure does not stop the loop.
 */
using TorneTor.Config;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Rest;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.User
{
    public class UserStatusService : ServiceComponent
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(UserStatusService));

        private readonly IDbExecutor _dbExecutor;
        private readonly IUserRestClient _userRestClient;
        private readonly IFixTenantOAuthAction _fixTenantOAuthAction;
        private readonly IConnectivityTracker _connectivityTracker;

        [Inject]
        public UserStatusService(IDbExecutor dbExecutor, IUserRestClient userRestClient, IFixTenantOAuthAction fixTenantOAuthAction,
            IConnectivityTracker connectivityTracker)
        {
            _dbExecutor = dbExecutor;
            _userRestClient = userRestClient;
            _fixTenantOAuthAction = fixTenantOAuthAction;
            _connectivityTracker = connectivityTracker;
        }

        protected override async Task DoWorkAsync(CancellationToken cToken)
        {
            var allOAuths = await _dbExecutor.InvokeAsync((IOAuthPersistence p, CancellationToken token) => p.GetAllOAuthDataAsync(token), cToken);

            foreach (var oAuth in allOAuths)
            {
                // Only the exceptions caught in TryUpdateUserStatusAsync are contained per user;
                // any other exception leaves this loop and skips the remaining tokens.
                cToken.ThrowIfCancellationRequested();

                await TryUpdateUserStatusAsync(oAuth, cToken);
            }
        }

        private async Task TryUpdateUserStatusAsync(OAuthInfo oAuthInfo, CancellationToken cToken)
        {
            var userId = oAuthInfo.UserId;

            try
            {
                var oldUserData = await _dbExecutor.InvokeAsync((IUserPersistence p, CancellationToken token) => p.LoadUserAsync(userId, token), cToken);

                // A user not yet stored locally still goes through the fetch and the possible
                // repair below; only a stored user who is inactive or a guest is skipped here.
                if (oldUserData != null && !IsActiveUser(oldUserData))
                {
                    return;
                }

                var newUserData = await _userRestClient.GetLoggedInUserDataAsync(oAuthInfo, cToken);

                if (newUserData.Id != userId)
                {
                    // This shouldn't happen under normal circumstances. Either something mixed up user ids
                    // or we replaced tokens with the ones from another user
                    _logger.Warn($"OAuth info mismatch for user {userId} != {newUserData.Id}. Updating user data.");
                    newUserData = await _dbExecutor.InvokeAsync((IUserPersistence p, CancellationToken token) => _fixTenantOAuthAction.ExecuteAsync(p, oAuthInfo, userId, token), cToken);
                }

                // Without a stored record, or when no user data came back, there is nothing to
                // compare; for an unstored user the repair above is the only effect.
                if (oldUserData == null || newUserData == null)
                {
                    return;
                }

                // Example: if the stored role and status equal the fetched ones, no write happens;
                // a changed status alone is enough to trigger the update.
                if (oldUserData.Role != newUserData.Role || oldUserData.Status != newUserData.Status)
                {
                    await _dbExecutor.ExecuteAsync((IUserPersistence p, CancellationToken token) => p.UpdateRoleAndStatusAsync(newUserData.Id, newUserData.Role, newUserData.Status, token), cToken);
                }
            }
            catch (Exception e) when (ExceptionUtils.IsConnectionError(e))
            {
                _logger.Warn("Unable to establish connection to server", e);
                _connectivityTracker.SetDisconnected();
            }
            catch (UnauthorizedException)
            {
                _logger.Warn("Error occurred while refreshing user '" + userId + "' data. User was likely blocked or deleted.");
            }
            catch (RestClientException e)
            {
                _logger.Error("Error retrieving logged in user data: " + e.Message, e);
            }
        }

        private bool IsActiveUser(UserData user)
        {
            if (user == null)
            {
                return false;
            }

            return user.IsActive && !user.IsGuest;
        }
    }
}
