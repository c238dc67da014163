/*
 * Creates SQLite connections in a given open mode, optionally for another database file or without
 * pooling; only the async form takes a cancellation token and a nullable foreign-key setting.
 */
using Microsoft.Data.Sqlite;

using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.Db
{
	public interface IDbConnectionFactory
	{
		SqliteConnection Create(SqliteOpenMode mode, string customDbFile = null, bool disablePooling = false);

		Task<SqliteConnection> CreateAsync(SqliteOpenMode mode, CancellationToken cToken, string customDbFile = null, bool disablePooling = false, bool? enableForeignKeys = null);
	}
}
