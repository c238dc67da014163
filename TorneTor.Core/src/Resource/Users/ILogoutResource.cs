/*
 * Signs users out all at once, by email, by one id or by a list of ids; OnUserLogout carries the
 * affected ids.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users
{
    public interface ILogoutResource
    {

        Task<bool> LogoutAllAsync(CancellationToken cToken);

        Task<bool> LogoutByEmailAsync(string email, CancellationToken cToken);

        Task<bool> LogoutByIdAsync(string userId, CancellationToken cToken);

        Task<bool> LogoutAsync(string[] userIds, CancellationToken cToken);

        event Action<string[]> OnUserLogout;
    }
}
