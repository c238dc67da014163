using Microsoft.Data.Sqlite;

namespace TorneTor.Persistence;

/// <summary>
/// One open transaction and the connection it runs on. The operation owns both: disposing it
/// disposes the transaction first, then the connection.
/// </summary>
public sealed class PersistenceOperation : IAsyncDisposable
{
    public PersistenceOperation(SqliteTransaction transaction, SqliteConnection connection)
    {
        Transaction = transaction;
        Connection = connection;
    }

    public SqliteTransaction Transaction { get; }

    public SqliteConnection Connection { get; }

    public Task CommitAsync(CancellationToken cToken)
    {
        return Transaction.CommitAsync(cToken);
    }

    public Task RollbackAsync(CancellationToken cToken)
    {
        return Transaction.RollbackAsync(cToken);
    }

    public async ValueTask DisposeAsync()
    {
        await Transaction.DisposeAsync();
        await Connection.DisposeAsync();
    }
}
