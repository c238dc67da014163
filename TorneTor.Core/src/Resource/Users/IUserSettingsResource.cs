using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Users;

/// <summary>
/// Loads a user's tenant settings from the backend.
/// </summary>
public interface IUserSettingsResource
{
    /// <summary>
    /// Fetch tenant settings from backend
    /// </summary>
    Task UpdateUserTenantSettingsAsync(string userId, CancellationToken cToken);
}
