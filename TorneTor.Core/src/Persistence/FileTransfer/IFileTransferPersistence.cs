/*
 * Persists upload and download transfers per user, with their direction and status, and lets
 * callers count, test, load, update and delete them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Persistence.FileTransfer
{
	public enum FileTransferDirection
	{
		UP,
		DOWN
	}

	/// <summary>
	/// RUNNING marks transfers in progress. UpdateAllStatesAsync can reset them all, for example
	/// back to IDLE. FINISHED marks a transfer that has completed.
	/// </summary>
	public enum FileTransferStatus
	{
		IDLE,
		RUNNING,
		FINISHED
	}

	/// <summary>
	/// Inherits per-user deletion from IUserSQLitePersistence, so transfers can also be removed by
	/// user ID.
	/// </summary>
	public interface IFileTransferPersistence : IUserSQLitePersistence
	{
#region Load
		Task<long> CountByDirectionAsync(FileTransferDirection direction, CancellationToken cToken);

		Task StoreAsync(FileTransfer transfer, CancellationToken cToken);

		Task<bool> HasTransferAsync(string registryId, CancellationToken cToken);

		/// <summary>
		/// The three HasTransferAsync overloads narrow the same check: any transfer for the
		/// registry ID, then one with a given direction, then one with direction and status.
		/// </summary>
		Task<bool> HasTransferAsync(string registryId, FileTransferDirection direction, CancellationToken cToken);

		Task<bool> HasTransferAsync(string registryId, FileTransferDirection direction, FileTransferStatus status, CancellationToken cToken);

		Task DeleteAsync(string transferId, CancellationToken cToken);

		Task DeleteForEntityAsync(string registryId, FileTransferDirection direction, FileTransferStatus status, CancellationToken cToken);

		Task<bool> UpdateStatusAsync(string transferId, FileTransferStatus status, CancellationToken cToken);

		Task<int> UpdateAllStatesAsync(FileTransferStatus status, CancellationToken cToken);

		Task<IEnumerable<FileTransfer>> LoadTransfersAsync(FileTransferStatus status, CancellationToken cToken);
#endregion
	}
}
