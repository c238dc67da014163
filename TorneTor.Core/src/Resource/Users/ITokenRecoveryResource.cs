/*
 * Requests background token recovery for one user; there is no task for callers to await.
 */
using System.Threading;

namespace TorneTor.Resource.Users
{
    public interface ITokenRecoveryResource
    {
        void RecoverTokenInBackground(string userId, CancellationToken cToken);
    }
}
