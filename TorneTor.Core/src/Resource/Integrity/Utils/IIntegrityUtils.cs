/*
 * Declares three overloads that check a path for pending file system events; two of them ignore
 * one event type, and one of those also runs against a caller-supplied event persistence.
 */
using TorneTor.FileSystem.Local;
using TorneTor.Persistence.FileSystemEvents;

namespace TorneTor.Resource.Integrity.Utils;

public interface IIntegrityUtils
{
    Task<bool> HasAnyPendingFileSystemEventsAsync(string path, CancellationToken cToken);

    Task<bool> HasAnyPendingFileSystemEventsAsync(string path, FileSystemEventType exceptTypeField,
        CancellationToken cToken);

    Task<bool> HasAnyPendingFileSystemEventsAsync(IFileSystemEventPersistence fileSystemEventPersistence,
        string path, FileSystemEventType exceptTypeField, CancellationToken cToken);
}
