/*
 * SQLite-backed store for queued file-system events: add events singly or flush them in batches,
 * query pending ones overall or by path, and remove them.
 */
using TorneTor.FileSystem.Local;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.FileSystemEvents
{
	public interface IFileSystemEventPersistence : ISQLitePersistence
	{
		Task<FileSystemEvent> GetFirstEventOnPathAsync(string path, CancellationToken cToken = default);

		Task<IEnumerable<FileSystemEvent>> GetPendingEventsAsync(CancellationToken cToken = default);

		Task<IEnumerable<FileSystemEvent>> GetPendingEventsOnPathAsync(string fsEntryPath, CancellationToken cToken = default);

		Task RemoveEventAsync(FileSystemEvent fsEvent, CancellationToken cToken = default);

		/// <summary>
		/// The array and enumerable overloads accept the same events in two shapes, and each
		/// returns an int.
		/// </summary>
		Task<int> FlushEventQueueAsync(FileSystemEvent[] events, CancellationToken cToken = default);

		Task<int> FlushEventQueueEnumerableAsync(IEnumerable<FileSystemEvent> events, CancellationToken cToken = default);

		Task<int> AddEventAsync(FileSystemEvent fsEvent, CancellationToken cToken);

		/// <summary>
		/// Takes several paths and answers with a single bool for all of them.
		/// </summary>
		Task<bool> HasPendingEventOnPathAsync(IEnumerable<string> fsEntryPaths, CancellationToken cToken);
	}
}
