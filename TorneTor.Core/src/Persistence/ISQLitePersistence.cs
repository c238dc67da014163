/*
 * Base contract for SQLite-backed stores: table creation, counting and wiping, plus hooks to
 * attach a shared connection or a PersistenceOperation; the user variant adds deletion by one or
 * many user IDs.
 */
using Microsoft.Data.Sqlite;

using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence
{
	public interface ISQLitePersistence
	{
		Task DeleteAllAsync(CancellationToken cToken);

		Task<long> CountAsync(CancellationToken cToken);

		void ApplyOperation(PersistenceOperation transaction);

		void ApplySharedConnection(SqliteConnection connection);

		Task EnsureTableExistsAsync(CancellationToken cToken);
	}

	public interface IUserSQLitePersistence : ISQLitePersistence
	{
		Task DeleteForUserAsync(string userId, CancellationToken cToken);

		Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken);
	}
}
