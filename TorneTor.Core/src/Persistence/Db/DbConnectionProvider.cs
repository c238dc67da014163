/*
 * Wraps a connection factory with a fixed retry policy: each call tries up to five times to open a
 * SQLite connection, and retries only when the factory throws ObjectDisposedException or a
 * SqliteException that ExceptionUtils classes as a transient I/O error. It waits half a second
 * between tries. Any other exception leaves at once, and after the last failed try the most
 * recently caught exception is rethrown. The synchronous and asynchronous methods run the same
 * loop, and the async one also passes cancellation and the pooling choice through to the factory.
 */
using TorneTor.Utils;
using log4net;
using Ninject;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace TorneTor.Persistence.Db;

public sealed class DbConnectionProvider
{
    /// <summary>
    /// Counts total tries, not retries: five tries mean at most four pauses, about two seconds of
    /// waiting before the final exception is thrown.
    /// </summary>
    public const int MAX_CONNECTION_RETRIEVAL_ATTEMPTS = 5;
    private const int WAIT_MILLIS_BETWEEN_ATTEMPTS = 500;
    private readonly IDbConnectionFactory _connectionFactory;
    private readonly ILog _logger = LogManager.GetLogger(typeof(DbConnectionProvider));

    [Inject]
    public DbConnectionProvider(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public SqliteConnection GetConnection(SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        Exception exception = null;
        for (var attempt = 0; attempt < MAX_CONNECTION_RETRIEVAL_ATTEMPTS; attempt++)
        {
            try
            {
                return _connectionFactory.Create(mode);
            }
            catch (ObjectDisposedException e)
            {
                exception = e;
            }
            catch (SqliteException e) when (ExceptionUtils.IsTransientSqliteIoError(e))
            {
                // https://www.sqlite.org/rescode.html#ioerr transient I/O, handle/file-system or network-share issue - can be retried
                exception = e;
            }

            // The last try breaks out before logging and sleeping, so no pause is spent when no
            // retry will follow.
            if (attempt == MAX_CONNECTION_RETRIEVAL_ATTEMPTS - 1)
            {
                break;
            }

            _logger.Debug($"Failed to create database connection (attempt {attempt + 1} of {MAX_CONNECTION_RETRIEVAL_ATTEMPTS}) ({exception.GetType().Name}) \"{exception.Message}\". Will retry...", exception);
            Thread.Sleep(WAIT_MILLIS_BETWEEN_ATTEMPTS);
        }

        throw exception;
    }

    public async Task<SqliteConnection> GetConnectionAsync(CancellationToken cToken, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate, bool disablePooling = false)
    {
        Exception lastException = null;
        for (var attempt = 0; attempt < MAX_CONNECTION_RETRIEVAL_ATTEMPTS; attempt++)
        {
            try
            {
                return await _connectionFactory.CreateAsync(mode, cToken, disablePooling: disablePooling);
            }
            catch (ObjectDisposedException e)
            {
                lastException = e;
            }
            catch (SqliteException e) when (ExceptionUtils.IsTransientSqliteIoError(e))
            {
                // https://www.sqlite.org/rescode.html#ioerr transient I/O, handle/file-system or network-share issue - can be retried
                lastException = e;
            }

            if (attempt == MAX_CONNECTION_RETRIEVAL_ATTEMPTS - 1)
            {
                break;
            }

            _logger.Debug($"Failed to create database connection (attempt {attempt + 1} of {MAX_CONNECTION_RETRIEVAL_ATTEMPTS}) ({lastException.GetType().Name}) \"{lastException.Message}\". Will retry...", lastException);
            // The delay observes the token, so cancelling during a pause ends the loop with a
            // cancellation exception instead of the last connection error.
            await Task.Delay(WAIT_MILLIS_BETWEEN_ATTEMPTS, cToken);
        }

        throw lastException;
    }
}
