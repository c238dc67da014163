/*
 * Builds SQLite connections from a connection string assembled in GetConnection and opens them
 * before returning. Any connection whose open fails is disposed before the exception is rethrown.
 * The file defaults to DataPathUtils.DatabasePath and can be overridden per call.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.Utils;
using Microsoft.Data.Sqlite;

namespace TorneTor.Persistence.Db
{
    public class SQLiteDbConnectionFactory : IDbConnectionFactory
    {
        private readonly string _dbFile;

        public SQLiteDbConnectionFactory()
            : this(DataPathUtils.DatabasePath)
        { }

        public SQLiteDbConnectionFactory(string dbFile)
        {
            _dbFile = dbFile;
        }

        /// <summary>
        /// Synchronous variant with no foreign-key argument, so it always uses
        /// Constants.DbDefaultUseForeignKeys.
        /// </summary>
        public SqliteConnection Create(SqliteOpenMode mode, string? customDbFile = null, bool disablePooling = false)
        {
            SqliteConnection connection = GetConnection(mode, customDbFile, disablePooling);

            try
            {
                connection.Open();
            }
            catch
            {
                connection.Dispose();

                throw;
            }

            return connection;
        }

        public async Task<SqliteConnection> CreateAsync(SqliteOpenMode mode, CancellationToken cToken, string? customDbFile = null, bool disablePooling = false, bool? enableForeignKeys = default)
        {
            SqliteConnection connection = GetConnection(mode, customDbFile, disablePooling, enableForeignKeys);

            try
            {
                await connection.OpenAsync(cToken);
            }
            catch
            {
                await connection.DisposeAsync();
                throw;
            }

            return connection;
        }

        private SqliteConnection GetConnection(SqliteOpenMode mode, string? customDbFile = null, bool disablePooling = false, bool? enableForeignKeys = default)
        {
            // Pooling requires both that the caller did not disable it and that
            // Constants.DbUsePooling is set. For example, disablePooling false with DbUsePooling
            // true pools, while disablePooling true never does. A null enableForeignKeys falls
            // back to the constant default, and the cache is always private.
            SqliteConnectionStringBuilder connectionStringBuilder = new()
            {
                DataSource = customDbFile ?? _dbFile,
                DefaultTimeout = Constants.DbTimeoutSeconds,
                Pooling = !disablePooling && Constants.DbUsePooling,
                Mode = mode,
                Cache = SqliteCacheMode.Private,
                ForeignKeys = enableForeignKeys ?? Constants.DbDefaultUseForeignKeys
            };

            return new SqliteConnection(connectionStringBuilder.ToString());
        }
    }
}
