/*
 * Background service that queues downloads and uploads by registry id and ensures a download
 * exists for an entry. It reports whether a transfer is running in a given direction and exposes a
 * disk-space flag.
 */
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Transfer
{
    public interface IFileTransferService : IBackgroundService
    {
        /// <summary>
        /// The setter is public, so any holder of the service can raise or clear this flag.
        /// </summary>
        bool DiskSpaceExceeded { get; set; }

        /// <summary>
        /// Ensures that a download exists for the given registry entry.
        /// </summary>
        Task EnsureDownloadExistsAsync(IRegistryPersistence registryPersistence, IFileTransferPersistence fileTransferPersistence, string registryId, CancellationToken cToken);

        Task QueueDownloadAsync(string registryId, CancellationToken cToken);

        Task QueueUploadAsync(string registryId, CancellationToken cToken);

        bool IsTransferring(string registryId, FileTransferDirection direction);
    }
}
