/*
 * Declares asynchronous storage of UserData records, with loading by id, tenant, email or sync
 * state. It also covers updates to the default flag, sync state, last timeline id, role and
 * status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.User;
using log4net;

namespace TorneTor.Persistence.User
{
    public interface IUserPersistence : IUserSQLitePersistence
    {
        Task StoreUserAsync(UserData user, CancellationToken cToken);
        /// <summary>
        /// Takes an email and returns a single UserData, while LoadByEmailAsync returns a sequence
        /// for the same input.
        /// </summary>
        Task<UserData> GetAnyUserAsync(string email, CancellationToken cToken);
        Task SetAsDefaultAsync(string id, string email, CancellationToken cToken);

        Task<bool> HasDifferentUserThanForTenantAsync(string userId, string tenantId,
            CancellationToken cToken);

        Task<UserData> LoadUserAsync(string id, CancellationToken cToken);
        Task<IEnumerable<UserData>> LoadAllUsersAsync(CancellationToken cToken);
        Task<IEnumerable<UserData>> LoadByTenantIdAsync(string tenantId, CancellationToken cToken);
        Task<IEnumerable<UserData>> LoadUnSyncableUsersAsync(CancellationToken cToken);
        Task<IEnumerable<UserData>> LoadByEmailAsync(string email, CancellationToken cToken);
        /// <summary>
        /// Takes the last event as a string along with the id; UnSyncUserAsync needs only the id.
        /// </summary>
        Task SyncUserAsync(string id, string lastEvent, CancellationToken cToken);
        Task UnSyncUserAsync(string id, CancellationToken cToken);
        Task DeleteAsync(string id, CancellationToken cToken);
        /// <summary>
        /// Yields a bool, unlike the other updates here, which complete with no value.
        /// </summary>
        Task<bool> UpdateLastTimelineIdAsync(string userId, string timelineId, CancellationToken cToken);

        Task SetStatusAsync(string userId, string status, CancellationToken cToken);
        Task SetRoleAsync(string userId, string role, CancellationToken cToken);
        /// <summary>
        /// Sets role and status in one call instead of calling SetRoleAsync and then
        /// SetStatusAsync.
        /// </summary>
        Task UpdateRoleAndStatusAsync(string userId, string role, string status, CancellationToken cToken);
        /// <summary>
        /// Returns an int result, like the DeleteAllWithout members of the other stores.
        /// </summary>
        Task<int> DeleteAllWithoutTokenAsync(CancellationToken cToken);
    }
}
