/*
 * Runs an interactive recovery of a user's OAuth tokens when they cannot be decrypted. The
 * _isRunningRecovery flag lets only one recovery run at a time and is cleared when that recovery
 * ends. User services are paused for the whole recovery and resumed in every outcome. The loop
 * asks the user to re-authenticate or log out, and repeats until one of these succeeds, the user
 * data is missing, or an exception occurs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization.Features.Resource;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.User;
using TorneTor.Service;
using log4net;

namespace TorneTor.Resource.Users;

public class TokenRecoveryResource : ITokenRecoveryResource
{
    /// <summary>
    /// Set through CompareExchange in RecoverTokenInBackground. Cleared in RecoverTokenAsync's
    /// finally block or by the continuation when the start is cancelled.
    /// </summary>
    private bool _isRunningRecovery;
    private readonly ILog _logger = LogManager.GetLogger(typeof(TokenRecoveryResource));
    private readonly IDbExecutor _dbExecutor;
    private readonly IUserServices _userServices;
    private readonly ILogoutResource _logoutResource;

    public TokenRecoveryResource(IDbExecutor dbExecutor, IUserServices userServices, ILogoutResource logoutResource)
    {
        _dbExecutor = dbExecutor;
        _userServices = userServices;
        _logoutResource = logoutResource;
    }

    public void RecoverTokenInBackground(string userId, CancellationToken cToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        // CompareExchange returns the previous value, so true means another recovery already holds
        // the flag.
        if (Interlocked.CompareExchange(ref _isRunningRecovery, true, false))
        {
            _logger.Warn("Token recovery is already in progress.");
            return;
        }

        // Fire-and-forget; the task's errors are caught and logged inside RecoverTokenAsync. A task
        // cancelled before it starts clears the flag in the continuation.
        _ = Task.Factory.StartNew(() => RecoverTokenAsync(userId, cToken), cToken)
            .ContinueWith(_ => Interlocked.Exchange(ref _isRunningRecovery, false), CancellationToken.None,
                TaskContinuationOptions.OnlyOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    public async Task RecoverTokenAsync(string userId, CancellationToken cToken)
    {
        try
        {
            _logger.Debug($"Attempting to recover OAuth tokens for '{userId}'");

            // The pause is undone in the finally block, even on an early return or an exception.
            await _userServices.PauseAllAsync(cToken);

            var user = await _dbExecutor.InvokeAsync<IUserPersistence, UserData?>(
                (userPersistence, token) => userPersistence.LoadUserAsync(userId, token), cToken);

            if (user == null)
            {
                _logger.Warn($"We failed to find user data for '{userId}'. Cannot recover tokens.");
                return;
            }

            while (true)
            {
                // With no handler registered, result is null and counts as confirmed, so the login
                // window is tried next.
                var result = Notifications.ShowQuestionWindow?.Invoke(
                    LoginResourceMessages.TokenDecryptFailureQuestionTitle,
                    LoginResourceMessages.TokenDecryptFailureQuestionMessage,
                    string.Format(LoginResourceMessages.TokenDecryptFailureQuestionDescription, user.Email));

                if (result?.UserConfirmed ?? true)
                {
                    var done = Notifications.ShowLoginWindowForReAuth?.Invoke(
                        string.Format(LoginResourceMessages.ReAuthLoginWindowTitle, user.Email),
                        user.Email);
                    // A null result from a missing login handler also counts as success; only an
                    // explicit false retries.
                    if (done != false)
                    {
                        _logger.Debug($"Successfully recovered OAuth tokens for '{userId}'");
                        return;
                    }
                    // Cancellation makes Task.Delay throw, which ends the loop through the catch
                    // block below.
                    await Task.Delay(50, cToken);
                    continue;
                }

                // Declining the question leads to a logout; if the logout fails, the question is
                // shown again.
                var didLogout = await _logoutResource.LogoutByEmailAsync(user.Email, cToken);
                if (!didLogout)
                {
                    await Task.Delay(50, cToken);
                    continue;
                }
                return;
            }
        }
        catch (Exception e)
        {
            _logger.Warn($"Unexpected error while recovering tokens for '{userId}'", e);
        }
        finally
        {
            _userServices.ResumeAll();
            Interlocked.Exchange(ref _isRunningRecovery, false);
        }
    }
}
