using Microsoft.Data.Sqlite;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Persistence;
using TorneTor.Service.Sync;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Services;

/// <summary>
/// The sync service's database housekeeping (DbHouseKeeper): it optimizes the database and moves
/// the write-ahead log back into it, at start and then only after a while or a large change.
/// The test holds a connection open, as the running engine does, so the log stays in its file
/// until the housekeeper empties it.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class DbHouseKeeperTests : IAsyncLifetime
{
    private readonly TestKernel _engine = new();
    private SqliteConnection _otherConnection = null!;

    public async Task InitializeAsync()
    {
        await _engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(_engine.DatabasePath, CancellationToken.None);
        _otherConnection = new SqliteConnection($"Data Source={_engine.DatabasePath};Pooling=False");
        await _otherConnection.OpenAsync();
        using var read = _otherConnection.CreateCommand();
        read.CommandText = "SELECT count(*) FROM Registry";
        await read.ExecuteScalarAsync();
    }

    public async Task DisposeAsync()
    {
        await _otherConnection.DisposeAsync();
        _engine.Dispose();
    }

    private long WalSize => new FileInfo(_engine.DatabasePath + "-wal") is { Exists: true } wal ? wal.Length : 0;

    private Task AddEntriesAsync(int count)
    {
        return _engine.Get<IDbExecutor>().ExecuteAsync(async (IRegistryPersistence p, CancellationToken token) =>
        {
            for (int i = 0; i < count; i++)
            {
                string name = Guid.NewGuid().ToString("N");
                await p.InsertEntryAsync(new RegistryEntry { BackendId = name, FileName = name, FilePath = "TorneTor\\" + name, FileType = RegistryType.Document }, token);
            }
        }, CancellationToken.None);
    }

    [Fact]
    public async Task TheFirstRunOptimizesTheDatabaseAndEmptiesItsLog()
    {
        await AddEntriesAsync(1);
        Assert.True(WalSize > 0);

        await _engine.Get<DbHouseKeeper>().RequestWorkAsync(CancellationToken.None);

        Assert.Equal(0, WalSize);
    }

    [Fact]
    public async Task LaterRunsWaitForALargeChangeOfTheRegistry()
    {
        var houseKeeper = _engine.Get<DbHouseKeeper>();
        await AddEntriesAsync(1);
        await houseKeeper.RequestWorkAsync(CancellationToken.None);

        // One more entry is no large change, and the last run was just now.
        await AddEntriesAsync(1);
        await houseKeeper.RequestWorkAsync(CancellationToken.None);
        Assert.True(WalSize > 0);

        // From 1 to 121 entries is more than a tenth more, and at least 100 entries are involved.
        await AddEntriesAsync(119);
        await houseKeeper.RequestWorkAsync(CancellationToken.None);
        Assert.Equal(0, WalSize);
    }
}
