/*
 * Keeps one row per transfer of a registry entry, with its direction, status and priority, and
 * answers existence, count and selection queries over these rows. Each row references the Registry
 * table with ON DELETE CASCADE, so removing a registry entry also drops its transfers when SQLite
 * foreign-key enforcement is on. The DependsOnPersistence attribute names that registry
 * persistence. Status updates write only rows whose status actually changes, which lets callers
 * tell a real change from a no-op.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using Ninject;

namespace TorneTor.Persistence.FileTransfer;

[DependsOnPersistence<RegistryPersistenceDb>]
public class FileTransferPersistenceDb : SQLitePersistence, IFileTransferPersistence
{
    private const string FILE_TRANSFER_TABLE_NAME = "FileTransfer";

    [Inject]
    public FileTransferPersistenceDb(DbConnectionProvider connectionProvider) : base(connectionProvider)
    {
    }

    /// <summary>
    /// Priority is NOT NULL with default 0, so every row has a value to sort on. The two indexes
    /// serve the RegistryId and Direction filters used below.
    /// </summary>
    public override async Task EnsureTableExistsAsync(CancellationToken cToken)
    {
        await NonQueryAsync(
            "CREATE TABLE IF NOT EXISTS FileTransfer ( Id VARCHAR(36) PRIMARY KEY, RegistryId VARCHAR(36), Direction INTEGER, Status INTEGER, Priority INTEGER NOT NULL DEFAULT 0, FOREIGN KEY(RegistryId) REFERENCES Registry(Id) ON DELETE CASCADE)",
            cToken);

        await NonQueryAsync("CREATE INDEX IF NOT EXISTS EntityIndex ON FileTransfer (RegistryId);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS DirectionIndex ON FileTransfer (Direction);", cToken);
    }

    /// <summary>
    /// Positional insert: the parameter order must match the column order Id, RegistryId,
    /// Direction, Status, Priority.
    /// </summary>
    public Task StoreAsync(global::TorneTor.Persistence.FileTransfer.FileTransfer transfer, CancellationToken cToken)
    {
        return NonQueryAsync("INSERT INTO FileTransfer VALUES (@Id, @RegistryId, @Direction, @Status, @Priority)",
            transfer,
            cToken);
    }

    public Task DeleteAsync(string transferId, CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM FileTransfer WHERE Id = @Id", new { Id = transferId }, cToken);
    }

    /// <summary>
    /// Removes only rows that match the entry, the direction and the status together. Other
    /// transfers of the same entry stay.
    /// </summary>
    public Task DeleteForEntityAsync(string registryId, FileTransferDirection direction, FileTransferStatus status,
        CancellationToken cToken)
    {
        return NonQueryAsync(
            "DELETE FROM FileTransfer WHERE RegistryId=@RegistryId AND Direction=@Direction AND Status=@Status", new
            {
                RegistryId = registryId,
                Direction = direction,
                Status = status
            }, cToken);
    }

    /// <summary>
    /// The query reads no columns, so only whether a row came back matters.
    /// </summary>
    public async Task<bool> HasTransferAsync(string registryId, CancellationToken cToken)
    {
        var transfer = await QueryFirstOrDefaultAsync<global::TorneTor.Persistence.FileTransfer.FileTransfer>(
            "SELECT 1 FROM FileTransfer WHERE RegistryId=@RegistryId", new { RegistryId = registryId }, cToken);
        return transfer != null;
    }

    public async Task<bool> HasTransferAsync(string registryId, FileTransferDirection direction,
        CancellationToken cToken)
    {
        var transfer = await QueryFirstOrDefaultAsync<global::TorneTor.Persistence.FileTransfer.FileTransfer>(
            "SELECT 1 FROM FileTransfer WHERE RegistryId=@RegistryId AND Direction=@Direction", new
            {
                Direction = direction,
                RegistryId = registryId
            }, cToken);
        return transfer != null;
    }

    public async Task<bool> HasTransferAsync(string registryId, FileTransferDirection direction,
        FileTransferStatus status,
        CancellationToken cToken)
    {
        var transfer = await QueryFirstOrDefaultAsync<global::TorneTor.Persistence.FileTransfer.FileTransfer>(
            "SELECT 1 FROM FileTransfer WHERE RegistryId=@RegistryId AND Direction=@Direction AND Status=@Status", new
            {
                RegistryId = registryId,
                Direction = direction,
                Status = status
            }, cToken);
        return transfer != null;
    }

    public async Task<bool> UpdateStatusAsync(string transferId, FileTransferStatus status, CancellationToken cToken)
    {
        var affectedRows = await NonQueryAsync(
            "UPDATE FileTransfer SET Status=@Status WHERE Id=@Id AND Status <> @Status", new
            {
                Id = transferId,
                Status = status
            }, cToken);
        return affectedRows > 0;
    }

    /// <summary>
    /// Returns how many rows actually changed. Rows already in that status are not counted.
    /// </summary>
    public Task<int> UpdateAllStatesAsync(FileTransferStatus status, CancellationToken cToken)
    {
        return NonQueryAsync(
            "UPDATE FileTransfer SET Status=@Status WHERE Status <> @Status",
            new { Status = status }, cToken);
    }

    /// <summary>
    /// Groups by RegistryId so each registry entry yields at most one row. The HAVING test compares
    /// Direction with the lowest Direction among that entry's transfers in this status. Results
    /// come highest Priority first.
    /// </summary>
    public Task<IEnumerable<global::TorneTor.Persistence.FileTransfer.FileTransfer>> LoadTransfersAsync(
        FileTransferStatus status, CancellationToken cToken)
    {
        return QueryAsync<global::TorneTor.Persistence.FileTransfer.FileTransfer>(
            "SELECT * FROM FileTransfer WHERE Status = @Status GROUP BY RegistryId HAVING Direction = min(Direction) ORDER BY Priority DESC",
            new { Status = status }, cToken);
    }

    public Task<long> CountByDirectionAsync(FileTransferDirection direction, CancellationToken cToken)
    {
        return QuerySingleAsync<long>("SELECT COUNT(*) FROM FileTransfer WHERE Direction = @Direction",
            new { Direction = direction }, cToken);
    }

    public Task<long> CountAsync(CancellationToken cToken)
    {
        return QuerySingleAsync<long>("SELECT COUNT(*) FROM FileTransfer", null, cToken);
    }

    public Task DeleteAllAsync(CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM FileTransfer", cToken);
    }

    /// <summary>
    /// Finds the user's registry entries through a subquery on Registry, so transfers are removed
    /// by owning user although this table stores no user id.
    /// </summary>
    public Task DeleteForUserAsync(string userId, CancellationToken cToken)
    {
        return NonQueryAsync(
            "DELETE FROM FileTransfer WHERE RegistryId IN (SELECT Id FROM Registry WHERE UserId=@UserId)", new
            {
                UserId = userId
            }, cToken);
    }

    /// <summary>
    /// Works like DeleteForUserAsync for several users at once, with the array bound to the IN
    /// list.
    /// </summary>
    public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
    {
        return NonQueryAsync(
            "DELETE FROM FileTransfer WHERE RegistryId IN (SELECT Id FROM Registry WHERE UserId IN @UserIds)",
            new
            {
                UserIds = userIds
            }, cToken);
    }
}
