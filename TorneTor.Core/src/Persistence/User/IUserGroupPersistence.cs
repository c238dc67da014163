/*
 * Declares asynchronous storage of membership as pairs of user id and group id, with a membership
 * test, adding, removing and listing a user's groups.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.User;
using log4net;

namespace TorneTor.Persistence.User;

public interface IUserGroupPersistence : IUserSQLitePersistence
{
    Task<bool> IsUserGroupMemberAsync(string userId, string groupId, CancellationToken cToken);

    Task RemoveUserFromGroupAsync(string userId, string groupId, CancellationToken cToken);

    Task StoreGroupForUserAsync(string userId, string groupId, CancellationToken cToken);

    /// <summary>
    /// Returns group ids as strings, not Group objects.
    /// </summary>
    Task<IEnumerable<string>> GetGroupsForUserAsync(string userId, CancellationToken cToken);
    Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken);
}
