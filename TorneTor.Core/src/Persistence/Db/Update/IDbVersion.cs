/*
 * Exposes target and minimum schema versions and reads or writes a database's user version,
 * synchronously on a given connection; the async read takes no connection.
 */
using Microsoft.Data.Sqlite;

using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.Db.Update
{
	public interface IDbVersion
	{
		long TargetDbVersion { get; }

		long MinimumDbVersion { get; }

		long GetExistingDatabaseUserVersion(SqliteConnection connection);

		Task<long> GetExistingDatabaseUserVersionAsync(CancellationToken cToken);

		void SetDatabaseUserVersion(SqliteConnection connection, long version);
	}
}
