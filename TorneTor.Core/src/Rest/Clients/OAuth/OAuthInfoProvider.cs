/*
 * Loads the stored OAuth data for a user id through the database executor's OAuth persistence and
 * returns it. When no record exists it throws AuthorizationException instead of returning null, so
 * callers can use the result without a null check.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using Ninject;

namespace TorneTor.Rest.Clients.OAuth;

public class OAuthInfoProvider : IOAuthInfoProvider
{
    private readonly IDbExecutor _dbExecutor;

    [Inject]
    public OAuthInfoProvider(IDbExecutor dbExecutor)
    {
        _dbExecutor = dbExecutor;
    }

    public async Task<OAuthInfo> GetOAuthInfoAsync(string userId, CancellationToken cToken)
    {
        OAuthInfo oAuthInfo =
            await _dbExecutor.InvokeAsync<IOAuthPersistence, OAuthInfo>((p, token) => p.LoadOAuthDataAsync(userId, token),
                cToken);
        if (oAuthInfo == null)
        {
            throw new AuthorizationException("Authorization data not found for user " + userId + ".");
        }

        return oAuthInfo;
    }
}
