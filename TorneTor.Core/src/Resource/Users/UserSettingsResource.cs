/*
 * Fetches a user's settings from the server and rewrites the local copy in one transactional call,
 * so that the stored set becomes exactly what the server returned.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.User;
using log4net;

namespace TorneTor.Resource.Users;

/// <summary>
/// Replaces the stored settings of a user (e.g. "document-deletion", "unarchiving") with those the
/// server holds in effect for it.
/// </summary>
public class UserSettingsResource : IUserSettingsResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(UserSettingsResource));

    private readonly IUserSettingsRestClient _userSettingsRestClient;
    private readonly IDbExecutor _dbExecutor;

    public UserSettingsResource(IUserSettingsRestClient userSettingsRestClient, IDbExecutor dbExecutor)
    {
        _userSettingsRestClient = userSettingsRestClient;
        _dbExecutor = dbExecutor;
    }

    public async Task UpdateUserTenantSettingsAsync(string userId, CancellationToken cToken)
    {
        // The server call finishes before the persistence call starts; if it throws, the stored
        // settings are left untouched.
        var settings = await _userSettingsRestClient.GetUserSettingsAsync(userId, cToken);

        await _dbExecutor.TransactionalAsync<IUserSettingsPersistence>(async (persistence, token) =>
        {
            // Clearing first drops settings the server no longer returns, which InsertOrUpdate
            // alone would leave behind.
            await persistence.ClearSettingsAsync(userId, token);
            foreach (var setting in settings)
            {
                await persistence.InsertOrUpdate(setting.Name, userId, setting.Enabled, token);
            }
        }, cToken);
        _logger.Debug($"Stored the settings of user {userId}.");
    }
}
