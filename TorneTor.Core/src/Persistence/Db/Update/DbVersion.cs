using Dapper;
using Microsoft.Data.Sqlite;

namespace TorneTor.Persistence.Db.Update
{
    public class DbVersion : IDbVersion
    {
        /// <summary>
        /// The scripts must cover every version from just above this one up to DB_VERSION, which
        /// here means 18 to 21.
        /// </summary>
        private const long MIN_DB_VERSION = 17;
        private const long DB_VERSION = 21;

        private readonly DbConnectionProvider _connectionProvider;

        public long TargetDbVersion { get { return DB_VERSION; } }
        public long MinimumDbVersion { get { return MIN_DB_VERSION; } }

        public DbVersion(DbConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        public long GetExistingDatabaseUserVersion(SqliteConnection connection)
        {
            using var command = new SqliteCommand("PRAGMA user_version", connection);
            // A null result becomes 0, which DbUpdater treats as unreadable. The cast relies on
            // Microsoft.Data.Sqlite returning integers as long.
            return (long)(command.ExecuteScalar() ?? 0);
        }

        public async Task<long> GetExistingDatabaseUserVersionAsync(CancellationToken cToken)
        {
            await using var connection = await _connectionProvider.GetConnectionAsync(cToken, SqliteOpenMode.ReadOnly);
            await using var command = new SqliteCommand("PRAGMA user_version", connection);
            var result = await command.ExecuteScalarAsync(cToken);

            return (long)(result ?? 0);
        }

        public void SetDatabaseUserVersion(SqliteConnection connection, long version)
        {
            // The value is a long, so the interpolated text can only be a number.
            connection.Execute($"PRAGMA user_version = {version}");
        }
    }
}
