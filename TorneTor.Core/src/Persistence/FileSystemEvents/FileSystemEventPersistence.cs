/*
 * Stores queued file-system events in a SQLite table and reads them back by time or by path.
 * Inserts use positional VALUES, so the parameter order in every INSERT must match the column
 * order that EnsureTableExistsAsync creates. Path and NewPath use NOCASE collation, so every path
 * comparison here ignores case, and those comparisons can use the indexes built on these columns.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Persistence.Db;
using Ninject;

namespace TorneTor.Persistence.FileSystemEvents;

public class FileSystemEventPersistence : SQLitePersistence, IFileSystemEventPersistence
{
    private const string FILE_SYSTEM_EVENTS_TABLE = "FileSystemEvents";

    [Inject]
    public FileSystemEventPersistence(DbConnectionProvider connectionProvider) : base(connectionProvider)
    {
    }

    /// <summary>
    /// Each statement uses IF NOT EXISTS, so running this on every start leaves an existing table
    /// and its indexes untouched.
    /// </summary>
    public override async Task EnsureTableExistsAsync(CancellationToken cToken)
    {
        await NonQueryAsync(
            "CREATE TABLE IF NOT EXISTS FileSystemEvents ( Id VARCHAR(36) PRIMARY KEY, Type INTEGER, Path TEXT COLLATE NOCASE, NewPath TEXT COLLATE NOCASE, PlaceholderId VARCHAR(36), TARGET INTEGER, Status INTEGER, EventTime TIMESTAMP)",
            cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS PathIndex ON FileSystemEvents (Path);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS NewPathIndex ON FileSystemEvents (NewPath);", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS PlaceholderIdentIndex ON FileSystemEvents (PlaceholderId);",
            cToken);
    }

    /// <summary>
    /// Writes a batch of events with the same positional insert as AddEventAsync and returns the
    /// count that NonQueryAsync reports.
    /// </summary>
    public Task<int> FlushEventQueueAsync(FileSystemEvent[] events, CancellationToken cToken)
    {
        return NonQueryAsync(
            "INSERT INTO FileSystemEvents VALUES (@Id, @Type, @Path, @NewPath, @PlaceholderId, @Target, @Status, @EventTime)",
            events, cToken);
    }

    public Task<int> FlushEventQueueEnumerableAsync(IEnumerable<FileSystemEvent> events, CancellationToken cToken)
    {
        return NonQueryAsync(
            "INSERT INTO FileSystemEvents VALUES (@Id, @Type, @Path, @NewPath, @PlaceholderId, @Target, @Status, @EventTime)",
            events, cToken);
    }

    public Task<int> AddEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
    {
        return NonQueryAsync(
            "INSERT INTO FileSystemEvents VALUES (@Id, @Type, @Path, @NewPath, @PlaceholderId, @Target, @Status, @EventTime)",
            fsEvent, cToken);
    }

    /// <summary>
    /// Orders by EventTime so callers receive the oldest event first.
    /// </summary>
    public Task<IEnumerable<FileSystemEvent>> GetPendingEventsAsync(CancellationToken cToken)
    {
        return QueryAsync<FileSystemEvent>("SELECT * FROM FileSystemEvents ORDER BY EventTime", null, cToken);
    }

    /// <summary>
    /// An event matches when the path equals either its Path or its NewPath, so an event with Path
    /// A and NewPath B is returned for both A and B.
    /// </summary>
    public Task<IEnumerable<FileSystemEvent>> GetPendingEventsOnPathAsync(string fsEntryPath, CancellationToken cToken)
    {
        return QueryAsync<FileSystemEvent>("SELECT * FROM FileSystemEvents WHERE Path = @FSEntryPath OR NewPath = @FSEntryPath", 
            new { FSEntryPath = fsEntryPath }, cToken);
    }
     

    /// <summary>
    /// LIMIT 1 lets SQLite stop at the first event that touches any of the given paths in either
    /// column.
    /// </summary>
    public Task<bool> HasPendingEventOnPathAsync(IEnumerable<string> fsEntryPaths, CancellationToken cToken)
    {
        return QueryExistsAsync("SELECT 1 FROM FileSystemEvents WHERE (Path IN @FSEntryPaths OR NewPath IN @FSEntryPaths) LIMIT 1", new
        {
            FSEntryPaths = fsEntryPaths
        }, cToken);
    }

    public Task RemoveEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM FileSystemEvents WHERE Id=@Id", new { Id = fsEvent.Id }, cToken);
    }

    /// <summary>
    /// Checks Path only, not NewPath. There is no ORDER BY, so SQLite decides which matching row
    /// comes back.
    /// </summary>
    public Task<FileSystemEvent> GetFirstEventOnPathAsync(string path, CancellationToken cToken)
    {
        return QueryFirstOrDefaultAsync<FileSystemEvent>("SELECT * FROM FileSystemEvents WHERE Path=@Path LIMIT 1",
            new { Path = path }, cToken);
    }

    public Task DeleteAllAsync(CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM FileSystemEvents", cToken);
    }

    public Task<long> CountAsync(CancellationToken cToken)
    {
        return QuerySingleAsync<long>("SELECT COUNT(*) FROM FileSystemEvents", null, cToken);
    }
}
