/*
 * Runs a polling loop that loads the IDLE rows of the transfer table, marks each RUNNING and hands
 * it, with a snapshot of its registry entry, to the uploader or downloader. QueueUploadAsync and
 * QueueDownloadAsync add IDLE rows and request a run. An in-memory set allows one running transfer
 * per registry entry and direction in this process. Success, a missing entry, a cancel or an
 * unexpected failure delete the row. Service shutdown, a temporary failure or a full disk set the
 * row back to IDLE.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.FileSystem.Exceptions;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// Runs the transfers queued in the FileTransfer table, up to MaxConcurrentTransfers at a time.
    /// An upload goes through the <see cref="IFileUploader"/>; a download through the
    /// <see cref="IFileDownloader"/>. A finished or failed transfer is removed from the queue; one
    /// that fails temporarily goes back to IDLE and runs again on a later pass.
    /// </summary>
    public sealed class FileTransferService : PollingBackgroundService, IFileTransferService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(FileTransferService));

        private readonly IDbExecutor _dbExecutor;
        private readonly IResolutionRoot _resolutionRoot;
        /// <summary>
        /// Holds the pairs of registry id and direction that a worker of this process is
        /// transferring. The byte value is unused; the dictionary serves as a concurrent set. It
        /// stops two rows for one pair from running at once, and IsTransferring reads it.
        /// </summary>
        private readonly ConcurrentDictionary<(string RegistryId, FileTransferDirection Direction), byte> _runningTransfers = new();

        /// <summary>
        /// While set, downloads stay queued and are not started. Kept for the process, so the
        /// settings window can clear it through <see cref="UnblockDownloads"/>.
        /// </summary>
        public bool DiskSpaceExceeded { get => _diskSpaceExceeded; set => _diskSpaceExceeded = value; }

        /// <summary>
        /// Static, so every instance shares the pause. Volatile, since the parallel workers of
        /// DoWorkAsync read it while one of them may set it.
        /// </summary>
        private static volatile bool _diskSpaceExceeded;

        /// <summary>
        /// Lets queued downloads start again, e.g. after the user changed the sync folder.
        /// </summary>
        public static void UnblockDownloads()
        {
            _diskSpaceExceeded = false;
        }

        public FileTransferService(IDbExecutor dbExecutor, IResolutionRoot resolutionRoot, IUncaughtExceptionResource uncaughtExceptionResource)
            : base(uncaughtExceptionResource, Constants.FileTransferInterval)
        {
            _dbExecutor = dbExecutor;
            _resolutionRoot = resolutionRoot;
        }

        /// <summary>
        /// Transfers a previous run left RUNNING are queued again.
        /// </summary>
        public override Task InitializeAsync(CancellationToken cToken)
        {
            // DoWorkAsync loads only IDLE rows, so without this reset a row left RUNNING by a
            // stopped process would never be picked up again.
            return _dbExecutor.ExecuteAsync<IFileTransferPersistence>(
                (persistence, token) => persistence.UpdateAllStatesAsync(FileTransferStatus.IDLE, token), cToken);
        }

        /// <summary>
        /// Unlike QueueAsync, a row of any status blocks a new one, and the work runs on the
        /// persistences the caller passes in. No run is requested, so the download starts on a
        /// later pass.
        /// </summary>
        public async Task EnsureDownloadExistsAsync(IRegistryPersistence registryPersistence, IFileTransferPersistence fileTransferPersistence, string registryId, CancellationToken cToken)
        {
            if (await fileTransferPersistence.HasTransferAsync(registryId, FileTransferDirection.DOWN, cToken))
            {
                return;
            }
            await fileTransferPersistence.StoreAsync(NewTransfer(registryId, FileTransferDirection.DOWN), cToken);
        }

        public Task QueueDownloadAsync(string registryId, CancellationToken cToken)
        {
            return QueueAsync(registryId, FileTransferDirection.DOWN, cToken);
        }

        public Task QueueUploadAsync(string registryId, CancellationToken cToken)
        {
            return QueueAsync(registryId, FileTransferDirection.UP, cToken);
        }

        public bool IsTransferring(string registryId, FileTransferDirection direction)
        {
            return _runningTransfers.ContainsKey((registryId, direction));
        }

        /// <summary>
        /// A transfer already waiting for the same entry and direction is not queued twice.
        /// </summary>
        private async Task QueueAsync(string registryId, FileTransferDirection direction, CancellationToken cToken)
        {
            // Only an IDLE row counts as a duplicate. While the pair's row is RUNNING a new one is
            // stored, so a change made during a transfer gets a transfer of its own afterwards.
            await _dbExecutor.ExecuteAsync<IFileTransferPersistence>(async (persistence, token) =>
            {
                if (await persistence.HasTransferAsync(registryId, direction, FileTransferStatus.IDLE, token))
                {
                    return;
                }
                await persistence.StoreAsync(NewTransfer(registryId, direction), token);
            }, cToken);
            _logger.DebugFormat("Queued {0} transfer of registry entry '{1}'.", direction, registryId);
            RequestRun();
        }

        private static FileTransfer NewTransfer(string registryId, FileTransferDirection direction)
        {
            return new FileTransfer
            {
                Id = Guid.NewGuid().ToString(),
                RegistryId = registryId,
                Direction = direction,
                Status = FileTransferStatus.IDLE
            };
        }

        protected override async Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
        {
            IEnumerable<FileTransfer> transfers = await _dbExecutor.InvokeAsync<IFileTransferPersistence, IEnumerable<FileTransfer>>(
                (persistence, token) => persistence.LoadTransfersAsync(FileTransferStatus.IDLE, token), cToken);

            // MaxDegreeOfParallelism rejects 0 and reads -1 as unlimited. The clamp turns a
            // setting of 0 or -1 into 1, while 4 stays 4.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Constants.MaxConcurrentTransfers),
                CancellationToken = cToken
            };
            await Parallel.ForEachAsync(transfers, options, async (transfer, token) =>
            {
                // Skipped downloads stay IDLE and are loaded again on each pass. The flag is read
                // per transfer, so once a download in this pass hits a full disk, the later
                // downloads of that pass are skipped too; uploads go on.
                if (transfer.Direction == FileTransferDirection.DOWN && DiskSpaceExceeded)
                {
                    return;
                }
                await RunTransferAsync(transfer, token);
            });
            return BackgroundServiceContext.Default;
        }

        private async Task RunTransferAsync(FileTransfer transfer, CancellationToken cToken)
        {
            RegistryEntry entry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
                (persistence, token) => persistence.LoadByIdAsync(transfer.RegistryId, token), cToken);
            if (entry == null)
            {
                _logger.DebugFormat("Registry entry '{0}' of transfer '{1}' no longer exists. Dropping the transfer.", transfer.RegistryId, transfer.Id);
                await DeleteTransferAsync(transfer, cToken);
                return;
            }

            var key = (transfer.RegistryId, transfer.Direction);
            // Another worker already runs this pair, for example with a row queued by QueueAsync
            // while the first was RUNNING. Returning leaves this row IDLE, so it runs on a later
            // pass.
            if (!_runningTransfers.TryAdd(key, 0))
            {
                return;
            }
            try
            {
                // Marked RUNNING before the work starts, so QueueAsync stores a fresh row for
                // changes that arrive in the meantime instead of counting this row as still
                // waiting.
                await _dbExecutor.ExecuteAsync<IFileTransferPersistence>(
                    (persistence, token) => persistence.UpdateStatusAsync(transfer.Id, FileTransferStatus.RUNNING, token), cToken);
                var context = new FileTransferContext(entry);
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTransfer(entry, transfer.Direction, FileTransferStatus.RUNNING));
                if (transfer.Direction == FileTransferDirection.UP)
                {
                    await _resolutionRoot.SafeGet<IFileUploader>().UploadDocumentAsync(context, cToken);
                }
                else
                {
                    await _resolutionRoot.SafeGet<IFileDownloader>().DownloadDocumentAsync(context, cToken);
                }
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTransfer(entry, transfer.Direction, FileTransferStatus.FINISHED));
                await DeleteTransferAsync(transfer, cToken);
            }
            catch (OperationCanceledException) when (cToken.IsCancellationRequested)
            {
                // The service stops: the transfer runs again after the next start.
                await ResetTransferAsync(transfer);
                // Rethrown so the cancellation ends Parallel.ForEachAsync and the pass, instead of
                // counting as a finished transfer.
                throw;
            }
            catch (OperationCanceledException)
            {
                // Any other cancel, such as the downloader's per-entry cancellation context or a
                // FileTransferCanceledException, drops the row instead of retrying it.
                _logger.InfoFormat("{0} transfer of {1} has been canceled.", transfer.Direction, entry.LogName);
                await DeleteTransferAsync(transfer, CancellationToken.None);
            }
            catch (InsufficientDiskSpaceException e) when (transfer.Direction == FileTransferDirection.DOWN)
            {
                _logger.Warn($"Not enough disk space to download {entry.LogName}. Downloads are paused.", e);
                // Pauses every later download until UnblockDownloads clears the flag; the row goes
                // back to IDLE to wait for that.
                DiskSpaceExceeded = true;
                await ResetTransferAsync(transfer);
            }
            catch (TemporaryException e)
            {
                _logger.Warn($"{transfer.Direction} transfer of {entry.LogName} failed temporarily and will be retried.", e);
                await ResetTransferAsync(transfer);
            }
            catch (Exception e)
            {
                _logger.Error($"{transfer.Direction} transfer of {entry.LogName} failed.", e);
                // Deleting the row means an unexpected failure is not retried unless the entry is
                // queued again.
                await DeleteTransferAsync(transfer, CancellationToken.None);
            }
            finally
            {
                // Runs on every exit, the rethrow included, so a failed or canceled transfer does
                // not leave its pair blocked for later passes.
                _runningTransfers.TryRemove(key, out _);
            }
        }

        private Task DeleteTransferAsync(FileTransfer transfer, CancellationToken cToken)
        {
            return _dbExecutor.ExecuteAsync<IFileTransferPersistence>(
                (persistence, token) => persistence.DeleteAsync(transfer.Id, token), cToken);
        }

        /// <summary>
        /// Always passes CancellationToken.None, since the shutdown catch calls this after cToken
        /// is canceled and the row must still return to IDLE.
        /// </summary>
        private Task ResetTransferAsync(FileTransfer transfer)
        {
            return _dbExecutor.ExecuteAsync<IFileTransferPersistence>(
                (persistence, token) => persistence.UpdateStatusAsync(transfer.Id, FileTransferStatus.IDLE, token), CancellationToken.None);
        }
    }
}
