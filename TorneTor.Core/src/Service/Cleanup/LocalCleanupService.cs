/*
 * Queues obsolete directories for deletion and removes them on each polling pass of the background
 * service, which runs on the Constants.SyncServicesInterval schedule. EnqueueCleanup accepts only
 * non-blank paths that satisfy IsObsoletePath. DoWorkAsync deletes the queued paths in FIFO order.
 * IsPathQueued lets callers check whether a path is queued. All three take the same lock, so a
 * deletion pass never interleaves with an enqueue or a lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.FileSystem.Util;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service.Cleanup
{
    public class LocalCleanupService : PollingBackgroundService, ILocalCleanupService
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(LocalCleanupService));
        private readonly IFileUtils _fileUtils;

        /// <summary>
        /// An entry stays in the queue until its deletion succeeds; the head is only peeked before
        /// deleting, so a failed path is not lost.
        /// </summary>
        private readonly ConcurrentQueue<string> _cleanupQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Held for the whole deletion pass, not just for queue access, so IsPathQueued keeps
        /// reporting a path until its directory is actually deleted.
        /// </summary>
        private readonly Lock _cleanupQueueLock = new Lock();

        public LocalCleanupService(IUncaughtExceptionResource uncaughtExceptionResource, IFileUtils fileUtils) : base(uncaughtExceptionResource,
            Constants.SyncServicesInterval)
        {
            _fileUtils = fileUtils;
        }

        protected override Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
        {
            try
            {
                using var _ = _cleanupQueueLock.EnterScope();

                if (_cleanupQueue.Count == 0)
                {
                    return Task.FromResult(BackgroundServiceContext.Default);
                }

                _logger.Debug($"Cleaning up {_cleanupQueue.Count} queued deletion(s)...");
                // Peek, delete, then dequeue. The first path that fails to delete ends the pass
                // and stays at the head, so it and every path behind it are retried in the same
                // order on the next poll.
                while (_cleanupQueue.TryPeek(out string queuedPath))
                {
                    // Cancellation surfaces as OperationCanceledException, which the empty catch
                    // below swallows, so a shutdown ends the pass quietly.
                    cToken.ThrowIfCancellationRequested();
                    if (TryCleanupPath(queuedPath, cToken))
                    {
                        _cleanupQueue.TryDequeue(out var _);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to clean up obsolete directories", e);
            }

            return Task.FromResult(BackgroundServiceContext.Default);
        }

        /// <summary>
        /// Returns false for any deletion failure other than cancellation. Cancellation is rethrown
        /// so DoWorkAsync stops the whole pass instead of treating it as a failed path.
        /// </summary>
        private bool TryCleanupPath(string cleanupPath, CancellationToken cToken)
        {
            try
            {
                _logger.Debug($"Found valid obsolete path @ '{Obfuscator.Path(cleanupPath)}'. Trying to delete.");
                _fileUtils.DeleteDirectory(cleanupPath, true, cToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to delete obsolete directory @ '{Obfuscator.Path(cleanupPath)}'", e);
                return false;
            }

            return true;
        }

        public void EnqueueCleanup(string pathToCleanUp)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(pathToCleanUp);

            if (!pathToCleanUp.IsObsoletePath())
            {
                throw new ArgumentException("Provided path is not matching the deleted pattern", nameof(pathToCleanUp));
            }

            using var _ = _cleanupQueueLock.EnterScope();
            _cleanupQueue.Enqueue(pathToCleanUp);
        }

        public bool IsPathQueued(string path)
        {
            using var _ = _cleanupQueueLock.EnterScope();
            // Uses ordinal, case-sensitive string equality, so a path that differs only in letter
            // case is reported as not queued.
            return _cleanupQueue.Any(o => o == path);
        }
    }
}
