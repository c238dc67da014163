/*
 * Declares asynchronous storage of Group records: storing, an existence check by id, and deletion
 * singly or of dangling groups.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Groups;
using log4net;

namespace TorneTor.Persistence.User
{
    /// <summary>
    /// Extends ISQLitePersistence rather than the IUserSQLitePersistence used by the user-scoped
    /// stores.
    /// </summary>
    public interface IGroupPersistence : ISQLitePersistence
    {
        Task DeleteDanglingGroupsAsync(CancellationToken cToken);
        Task DeleteGroupAsync(string groupId, CancellationToken cToken);
        Task<bool> GroupExistsAsync(string groupId, CancellationToken cToken);
        Task StoreGroupAsync(Group group, CancellationToken cToken);
    }
}
