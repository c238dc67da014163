/*
 * Declares asynchronous storage of Tenant records, loadable by id, by user id or all at once, and
 * deletable singly or in bulk.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Tenant;
using log4net;

namespace TorneTor.Persistence.Tenant;

public interface ITenantPersistence : IUserSQLitePersistence
{
    Task StoreTenantAsync(Tenant tenant, CancellationToken cToken);

    Task<Tenant> LoadAsync(string id, CancellationToken cToken);

    Task<Tenant> LoadByUserIdAsync(string userId, CancellationToken cToken);

    Task<IEnumerable<Tenant>> LoadAllAsync(CancellationToken cToken);

    Task DeleteAsync(string id, CancellationToken cToken);

    /// <summary>
    /// Yields an int result, unlike the single DeleteAsync, which completes with no value.
    /// </summary>
    Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken);
}
