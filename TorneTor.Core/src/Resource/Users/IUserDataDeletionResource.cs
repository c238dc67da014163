using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Removes stored user data from disk. The optional progress reporter receives double values
    /// while the purge runs.
    /// </summary>
    public interface IUserDataDeletionResource
    {
        /// <summary>
        /// Purges all userdata that is currently stored on disk.
        /// </summary>
        Task PurgeAllUserDataAsync(CancellationToken cToken);

        /// <summary>
        /// Purges the data of the given users.
        /// </summary>
        Task PurgeUserDataAsync(string[] userIds, CancellationToken cToken, IProgress<double> progress = null);
    }
}
