/*
 * Answers whether a path still has queued file system events other than those of excluded types.
 * Two overloads open their own persistence through the executor, and the third works on a
 * persistence instance supplied by the caller. All three end in the same filter.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Utils;

namespace TorneTor.Resource.Integrity.Utils;

public class IntegrityUtils(IDbExecutor dbExecutor) : IIntegrityUtils
{
    private readonly IDbExecutor _dbExecutor = dbExecutor;

    /// <summary>
    /// Default overload that excludes only ATTRIBUTE_CHANGED events.
    /// </summary>
    public Task<bool> HasAnyPendingFileSystemEventsAsync(string? path, CancellationToken cToken) => _dbExecutor.InvokeAsync<IFileSystemEventPersistence, bool>(
        (fsEventPersistence, token) => HasAnyPendingFileSystemEventsAsync(fsEventPersistence, path, FileSystemEventType.ATTRIBUTE_CHANGED, token),
        cToken);

    public Task<bool> HasAnyPendingFileSystemEventsAsync(string? path,
        FileSystemEventType exceptTypeField,
        CancellationToken cToken) => _dbExecutor.InvokeAsync<IFileSystemEventPersistence, bool>(
        (fsEventPersistence, token) => HasAnyPendingFileSystemEventsAsync(fsEventPersistence, path, exceptTypeField, token),
        cToken);

    public async Task<bool> HasAnyPendingFileSystemEventsAsync(IFileSystemEventPersistence fileSystemEventPersistence,
        string? path,
        FileSystemEventType exceptTypeField,
        CancellationToken cToken)
    {
        var absolutePath = DataPathUtils.EnsureIsAbsolutePath(path);
        var events = await fileSystemEventPersistence.GetPendingEventsOnPathAsync(absolutePath, cToken);
        // An event counts only when its type shares no bit with the mask. A null event list gives
        // false, because the null-conditional Any yields null and "is true" rejects it.
        return events?.Any(o => (o.Type & exceptTypeField) == 0) is true;
    }
}
