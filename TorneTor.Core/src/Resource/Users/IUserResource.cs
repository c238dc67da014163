using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users
{
    /// <summary>
    /// Reports whether the stored user data holds an active user.
    /// </summary>
    public interface IUserResource
    {
        /// <summary>
        /// Checks whether there is an active user is the userdata
        /// </summary>
        Task<bool> HasActiveUserAsync(CancellationToken cToken);
    }
}
