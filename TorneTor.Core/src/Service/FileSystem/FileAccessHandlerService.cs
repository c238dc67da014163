/*
 * Defers actions on files until the files are no longer locked. Callers queue a path and an action
 * through AttemptLockFileAndDo. On each polling cycle of the base service, DoWorkAsync drains the
 * queue, runs the action for each unlocked file and holds locked ones back for the next cycle. A
 * locked operation is retried until its attempt count reaches MAX_FILE_LOCK_ATTEMPTS and is then
 * dropped with a warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Resource.ErrorHandling;
using log4net;

namespace TorneTor.Service.FileSystem;

/// <summary>
/// Service that processes pooled file operations when the respective files were unlocked.
/// </summary>
public class FileAccessHandlerService : PollingBackgroundService
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(FileAccessHandlerService));
    /// <summary>
    /// A locked operation is checked with counts 0 through 10, which is up to eleven checks. It is
    /// discarded the first time it is found locked at count 10.
    /// </summary>
    public const int MAX_FILE_LOCK_ATTEMPTS = 10;

    private readonly ConcurrentQueue<FileLockOperation> _pooledFileLockOperations = new();
    private readonly IFileUtils _fileUtils;

    public bool HasPooledOperations => _pooledFileLockOperations.Count > 0;

    public FileAccessHandlerService(IFileUtils fileUtils, IUncaughtExceptionResource uncaughtExceptionResource,
        TimeSpan pollingInterval) : base(uncaughtExceptionResource, pollingInterval)
    {
        _fileUtils = fileUtils;
    }

    public void AttemptLockFileAndDo(string filePath, Action action, [CallerMemberName] string caller = null)
    {
        // Existence is checked only when the operation is queued; the action later runs without
        // checking the path again.
        if (!_fileUtils.PathExists(filePath))
        {
            throw new FileNotFoundException("File does not exist", filePath);
        }
        
        _logger.Debug($"{caller} is pooling file operation for {filePath}");
        _pooledFileLockOperations.Enqueue(new FileLockOperation(filePath, action));
    }

    protected override Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
    {
        // Locked operations are collected here instead of being re-enqueued at once. Otherwise the
        // while loop would keep dequeuing the same operations within one cycle.
        var repeatPooledFileOperations = new List<FileLockOperation>();

        try
        {
            while (_pooledFileLockOperations.Count > 0)
            {
                // TryDequeue can fail if another thread emptied the queue after the Count check;
                // the loop then tests Count again.
                if (!_pooledFileLockOperations.TryDequeue(out var fileLockOperation))
                    continue;

                if (_fileUtils.IsDocumentLocked(fileLockOperation.FilePath))
                {
                    if (fileLockOperation.AttemptCount >= MAX_FILE_LOCK_ATTEMPTS)
                    {
                        _logger.Warn(
                            $"File operation for {fileLockOperation.FilePath} failed after {fileLockOperation.AttemptCount} attempts. File operation will be discarded.");
                        continue;
                    }

                    fileLockOperation.AttemptCount += 1;
                    repeatPooledFileOperations.Add(fileLockOperation);
                    continue;
                }

                try
                {
                    fileLockOperation.Action.Invoke();
                }
                catch (Exception e)
                {
                    _logger.Error("Error while performing file operation", e);
                    // The failing operation has already been dequeued, so it is not retried.
                    // Operations still in the queue wait for the next cycle.
                    throw;
                }
            }
        }
        finally
        {
            // This runs both on normal exit and when an action throws, so locked operations
            // collected so far go back into the queue in either case.
            foreach (var repeatFileOp in repeatPooledFileOperations)
            {
                _pooledFileLockOperations.Enqueue(repeatFileOp);
            }
        }


        return Task.FromResult(BackgroundServiceContext.Default);
    }

    protected override void Dispose(bool disposing)
    {
        // Operations still pending are dropped without running.
        _pooledFileLockOperations.Clear();
        base.Dispose(disposing);
    }

    private record FileLockOperation(string FilePath, Action Action)
    {
        /// <summary>
        /// The property is mutable on the record, so the same instance keeps its count each time it
        /// is re-enqueued.
        /// </summary>
        public int AttemptCount { get; set; } = 0;
    }
}
