using TorneTor.Utils;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Removes users from the app. The silent flag is passed to every overload that deletes users.
    /// </summary>
    public interface IUserDeletionResource
    {
        /// <summary>
        /// Deletes all user data
        /// </summary>
        Task DeleteAllUserDataAsync(CancellationToken cToken);

        /// <summary>
        /// Deletes users from the app.
        /// </summary>
        public Task<bool> DeleteUsersAsync(string[] userIds, bool silent, CancellationToken cToken);

        /// <summary>
        /// Deletes users from the app and reports the progress.
        /// </summary>
        public Task<bool> DeleteUsersAsync(string[] userIds, ProgressBeacon progressBeacon, bool silent, CancellationToken cToken);
    }
}
