/*
 * Declares database lifecycle and maintenance for SQLite persistences: creating and initializing a
 * database file, listing every persistence, optimizing, vacuuming, checkpointing and reading
 * database information.
 */
using TorneTor.Persistence;

namespace TorneTor.Resource.Persistence;

public interface IPersistenceResource
{
    void CreateDatabase(string dbFile);

    Task InitializeDbPersistenceAsync(string dbFile, CancellationToken cToken);

    ISQLitePersistence[] GetAllPersistences();

    Task OptimizeAsync(CancellationToken cToken);

    Task VacuumAsync(CancellationToken cToken);

    Task CheckpointAsync(CancellationToken cToken);

    Task<DbInfo> GetDbInfoAsync(CancellationToken cToken);
}
