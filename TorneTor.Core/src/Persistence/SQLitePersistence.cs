/*
 * Base class for SQLite-backed stores that run Dapper commands through a small set of helpers.
 * Each helper builds a CommandDefinition carrying the active transaction and cancellation token,
 * then hands it to ExecuteOnConnection or ExecuteOnConnectionAsync. When a shared connection has
 * been applied, the command runs on it. Otherwise a fresh connection is opened from the provider,
 * read-only for queries and read-write for writes, and disposed after that one command.
 * ApplyOperation or ApplySharedConnection must be called before the helpers for them to join a
 * shared connection and transaction, and this class never clears either field afterwards.
 */
using Dapper;
using log4net;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using TorneTor.Persistence.Db;

namespace TorneTor.Persistence;

public abstract class SQLitePersistence
{
    /// <summary>
    /// Source of per-command connections, used whenever no shared connection has been applied.
    /// </summary>
    private readonly DbConnectionProvider _connectionProvider;
    private readonly ILog _logger = LogManager.GetLogger(typeof(SQLitePersistence));

    /// <summary>
    /// Once set, every helper runs on this connection and the open mode it asks for is ignored.
    /// </summary>
    private SqliteConnection? _activeSharedConnection;
    /// <summary>
    /// Passed into every CommandDefinition, so commands join this transaction when one is set.
    /// </summary>
    private SqliteTransaction? _activeTransaction;

    /// <summary>
    /// Escape character for LIKE patterns built here; SQL using them must declare ESCAPE '|' for it
    /// to take effect.
    /// </summary>
    protected const string LIKE_ESCAPE = "|";


    protected SQLitePersistence(DbConnectionProvider connectionProvider)
    {
        _connectionProvider = connectionProvider;
    }

    public abstract Task EnsureTableExistsAsync(CancellationToken cToken);


    private bool HasSharedConnection => _activeSharedConnection != null;


    /// <summary>
    /// The escape character is doubled first, so the escapes added afterwards for % and _ are not
    /// doubled again; "a_b%" becomes "a|_b|%" and "a|b" becomes "a||b".
    /// </summary>
    protected static string EscapeLikePattern(string value)
    {
        return value.Replace(LIKE_ESCAPE, LIKE_ESCAPE + LIKE_ESCAPE)
            .Replace("%", LIKE_ESCAPE + "%")
            .Replace("_", LIKE_ESCAPE + "_");
    }

    /// <summary>
    /// Matches values that start with the escaped path followed by a literal backslash; "C:\docs"
    /// gives "C:\docs\%", which matches "C:\docs\a.txt". The backslash is literal because the
    /// escape character is '|'.
    /// </summary>
    protected static string LikePathPrefix(string path)
    {
        return EscapeLikePattern(path) + @"\%";
    }

    /// <summary>
    /// Builds a SQL expression that applies the same escaping to a column's value inside SQLite,
    /// innermost replace first, so a stored value can itself be used as a LIKE pattern.
    /// </summary>
    protected static string LikeEscapedColumn(string column)
    {
        return $"replace(replace(replace({column}, '{LIKE_ESCAPE}', '{LIKE_ESCAPE}{LIKE_ESCAPE}'), '%', '{LIKE_ESCAPE}%'), '_', '{LIKE_ESCAPE}_')";
    }





    /// <summary>
    /// Sets both the transaction and its connection, so the commands that follow run inside that
    /// transaction.
    /// </summary>
    public void ApplyOperation(PersistenceOperation transaction)
    {
        _activeTransaction = transaction.Transaction;
        _activeSharedConnection = transaction.Connection;
    }

    /// <summary>
    /// Only the connection is replaced; any transaction set earlier stays attached to later
    /// commands.
    /// </summary>
    public void ApplySharedConnection(SqliteConnection connection)
    {
        _activeSharedConnection = connection;
    }



    /// <summary>
    /// Dapper's ExecuteAsync result is the number of affected rows, which callers use to tell
    /// whether anything changed.
    /// </summary>
    protected Task<int> NonQueryAsync(string commandText, object parameters, CancellationToken cToken)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction, cToken);

        return ExecuteOnConnectionAsync(
            (connection, command) => connection.ExecuteAsync(command),
            command,
            SqliteOpenMode.ReadWrite
        );
    }

    protected Task<int> NonQueryAsync(string commandText, CancellationToken cToken)
    {
        return NonQueryAsync(commandText, null, cToken);
    }

    protected int NonQuery(string commandText, object parameters)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction);

        return ExecuteOnConnection(
            (connection, command) => connection.Execute(command),
            command,
            SqliteOpenMode.ReadWrite
        );
    }

    protected int NonQuery(string commandText)
    {
        return NonQuery(commandText, null);
    }



    /// <summary>
    /// CommandDefinition defaults to buffered results, so the rows are fully read before a
    /// per-command connection is disposed.
    /// </summary>
    protected IEnumerable<T> Query<T>(string commandText, object? parameters = null)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction);

        return ExecuteOnConnection(
            (connection, command) => connection.Query<T>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }

    protected Task<IEnumerable<T>> QueryAsync<T>(string commandText, object? parameters = null, CancellationToken cToken = default)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction, cToken);

        return ExecuteOnConnectionAsync(
            (connection, command) => connection.QueryAsync<T>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }

    /// <summary>
    /// Same as QueryAsync but opens a read-write connection, for statements that write as well as
    /// return rows.
    /// </summary>
    protected Task<IEnumerable<T>> QueryReadWriteAsync<T>(string commandText, object parameters, CancellationToken cToken)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction, cToken);

        return ExecuteOnConnectionAsync(
            (connection, command) => connection.QueryAsync<T>(command),
            command,
            SqliteOpenMode.ReadWrite
        );
    }



    protected T QuerySingle<T>(string commandText)
    {
        return QuerySingle<T>(commandText, null);
    }

    /// <summary>
    /// Dapper's QuerySingle throws unless exactly one row comes back, so it suits COUNT(*) or
    /// similar single-row queries.
    /// </summary>
    protected T QuerySingle<T>(string commandText, object? parameters)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction);

        return ExecuteOnConnection(
            (connection, command) => connection.QuerySingle<T>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }

    protected Task<T> QuerySingleAsync<T>(string commandText, object? parameters = null, CancellationToken cToken = default)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction, cToken);

        return ExecuteOnConnectionAsync(
            (connection, command) => connection.QuerySingleAsync<T>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }

    /// <summary>
    /// Returns default(T) when the query yields no rows.
    /// </summary>
    protected T? QueryFirstOrDefault<T>(string commandText, object? parameters = null)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction);

        return ExecuteOnConnection(
            (connection, command) => connection.QueryFirstOrDefault<T>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }

    protected Task<T?> QueryFirstOrDefaultAsync<T>(string commandText, object? parameters, CancellationToken cToken)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction, cToken);

        return ExecuteOnConnectionAsync(
            (connection, command) => connection.QueryFirstOrDefaultAsync<T>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }


    /// <summary>
    /// The first column of the first row is converted to bool, so a COUNT(*) of 0 gives false and
    /// any other count gives true.
    /// </summary>
    protected bool QueryExists(string commandText, object parameters)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction);

        return ExecuteOnConnection<bool>(
            (connection, command) => connection.ExecuteScalar<bool>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }

    protected Task<bool> QueryExistsAsync(string commandText, object? parameters, CancellationToken cToken)
    {
        CommandDefinition command = CreateCommand(commandText, parameters, _activeTransaction, cToken);

        return ExecuteOnConnectionAsync<bool>(
            (connection, command) => connection.ExecuteScalarAsync<bool>(command),
            command,
            SqliteOpenMode.ReadOnly
        );
    }



    /// <summary>
    /// The action is awaited inside the try so the connection is disposed only after the command
    /// has finished, even when it fails.
    /// </summary>
    private async Task<T> ExecuteOnConnectionAsync<T>(
        Func<SqliteConnection, CommandDefinition, Task<T>> action,
        CommandDefinition command,
        SqliteOpenMode openMode
        )
    {
        if (HasSharedConnection)
        {
            return await ExecuteOnConnectionWithActiveTransactionAsync(action, command);
        }

        // The command's own cancellation token also covers opening the connection.
        SqliteConnection connection = await _connectionProvider.GetConnectionAsync(command.CancellationToken, openMode);
        try
        {
            return await action(connection, command);
        }
        finally
        {
            if (connection != null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Only ObjectDisposedException on the shared connection is intercepted, logged with context,
    /// and rethrown unchanged by the bare throw.
    /// </summary>
    private async Task<T> ExecuteOnConnectionWithActiveTransactionAsync<T>(
        Func<SqliteConnection, CommandDefinition, Task<T>> action,
        CommandDefinition command)
    {
        try
        {
            // The caller has already checked HasSharedConnection, hence the null-forgiving
            // operator.
            return await action(_activeSharedConnection!, command);
        }
        catch (ObjectDisposedException e)
        {
            PrintSharedConnectionDisposedExString(e, command);
            throw;
        }
    }

    /// <summary>
    /// Synchronous calls run on the shared connection when one is applied, and otherwise open their
    /// own connection for the one command.
    /// </summary>
    private T ExecuteOnConnection<T>(
        Func<SqliteConnection, CommandDefinition, T> action,
        CommandDefinition command,
        SqliteOpenMode openMode
        )
    {
        // Unlike the async path, failures on the shared connection are not logged here.
        if (HasSharedConnection)
        {
            return action(_activeSharedConnection!, command);
        }

        using SqliteConnection connection = _connectionProvider.GetConnection(openMode);
        // The using declaration disposes the connection after the action returns its result.
        return action(connection, command);
    }



    /// <summary>
    /// The synchronous helpers pass no token, so their commands cannot be cancelled.
    /// </summary>
    private CommandDefinition CreateCommand(
        string commandText,
        object? parameters,
        SqliteTransaction? transaction = null,
        CancellationToken cToken = default)
    {
        return new CommandDefinition(
            commandText,
            parameters,
            transaction,
            cancellationToken: cToken
            );
    }

    /// <summary>
    /// Hash codes of connection and transaction (0 when null), connection state, thread and task
    /// ids let log lines be matched to the connection that was disposed.
    /// </summary>
    private void PrintSharedConnectionDisposedExString(ObjectDisposedException e, CommandDefinition command)
    {
        try
        {
            _logger.Error($"[SQLiteDisposed] {GetType().Name}: Conn={_activeSharedConnection?.GetHashCode() ?? 0}, " +
                $"Txn={_activeTransaction?.GetHashCode() ?? 0}, " +
                $"State={_activeSharedConnection?.State}, " +
                $"Thread={Environment.CurrentManagedThreadId}, Task={Task.CurrentId.GetValueOrDefault()}, " +
                $"SQL={command.CommandText}", e);
        }
        catch (Exception ex)
        {
            // A failure while logging is itself logged and swallowed, so the caller still rethrows
            // the original exception.
            _logger.Error("Failed to log ObjectDisposedException details.", ex);
        }
    }

}
