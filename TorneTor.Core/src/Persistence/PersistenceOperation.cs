using Microsoft.Data.Sqlite;

namespace TorneTor.Persistence;

/// <summary>
/// One open transaction with the connection it runs on, shared by the stores enlisted in it.
/// Disposing it disposes both; a transaction not committed by then is rolled back.
/// </summary>
public sealed class PersistenceOperation(SqliteTransaction transaction, SqliteConnection connection) : IAsyncDisposable
{
    public SqliteTransaction Transaction { get; } = transaction;

    public SqliteConnection Connection { get; } = connection;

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
