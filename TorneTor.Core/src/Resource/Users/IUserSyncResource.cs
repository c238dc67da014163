using TorneTor.Persistence.User;
using TorneTor.Utils;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Starts or stops syncing for one user, working through the user persistence that is passed
    /// in.
    /// </summary>
    public interface IUserSyncResource
    {
        /// <summary>
        /// Syncs a user
        /// </summary>
        Task SyncUserAsync(IUserPersistence userPersistence, string userId, CancellationToken cToken);

        /// <summary>
        /// Unsyncs a user
        /// </summary>
        Task UnSyncUserAsync(IUserPersistence userPersistence, string userId, CancellationToken cToken);
    }
}
