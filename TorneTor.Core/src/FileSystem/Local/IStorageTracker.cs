/*
 * Declares change tracking for a target directory through the Windows StorageLibraryChangeTracker:
 * start, read events, reset, and load a tracker. Reading and loading may both return null, and
 * IsTrackerAvailable reports availability.
 */
using Windows.Storage;

namespace TorneTor.FileSystem.Local;

public interface IStorageTracker
{
	bool IsTrackerAvailable { get; }

	Task StartTrackerAsync(string targetDirectory, CancellationToken cToken);

	Task<IReadOnlyList<FileSystemEvent>?> ReadTrackedEventsAsync(CancellationToken cToken);

	Task ResetAsync(CancellationToken cToken);

	Task<StorageLibraryChangeTracker?> LoadTrackerAsync(string targetDirectory, CancellationToken cToken);
}
