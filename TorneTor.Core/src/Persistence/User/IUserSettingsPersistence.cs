/*
 * Declares per-user boolean settings keyed by setting name and user, with insert,
 * insert-or-update, lookup and clearing.
 */
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace TorneTor.Persistence.User
{
    public interface IUserSettingsPersistence : IUserSQLitePersistence
    {
        Task ClearSettingsAsync(string user, CancellationToken cToken);
        Task InsertAsync(string name, string user, bool enabled, CancellationToken cToken);
        Task<bool> GetAsync(string name, string user, CancellationToken cToken);
        /// <summary>
        /// Checks presence separately from GetAsync, whose bool carries the setting's value.
        /// </summary>
        Task<bool> HasSettingAsync(string name, string user, CancellationToken cToken);
        Task<bool> HasAnySettingAsync(string user, CancellationToken cToken);
        /// <summary>
        /// Returns a Task despite lacking the Async suffix, so callers must still await it.
        /// </summary>
        Task InsertOrUpdate(string name, string user, bool enabled, CancellationToken cToken);
        Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken);
    }
}
