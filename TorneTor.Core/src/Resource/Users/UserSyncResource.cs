using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.User;
using log4net;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Marks a user as syncing or not. A user that starts syncing keeps the timeline position the
    /// timeline polling has reached for it.
    /// </summary>
    public class UserSyncResource : IUserSyncResource
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UserSyncResource));

        public async Task SyncUserAsync(IUserPersistence userPersistence, string userId, CancellationToken cToken)
        {
            var user = await userPersistence.LoadUserAsync(userId, cToken);
            if (user == null)
            {
                _logger.Warn($"Cannot sync user {userId}: not stored.");
                return;
            }

            await userPersistence.SyncUserAsync(userId, user.LastTimelineId, cToken);
        }

        public Task UnSyncUserAsync(IUserPersistence userPersistence, string userId, CancellationToken cToken)
        {
            _logger.Debug($"User {userId} is no longer syncing.");
            return userPersistence.UnSyncUserAsync(userId, cToken);
        }
    }
}
