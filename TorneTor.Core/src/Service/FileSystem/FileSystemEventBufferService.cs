/*
 * Collects file system events into a bounded in-memory queue and writes them to the database in
 * batches. The polling loop's DoWorkAsync and the public FlushNowAsync both go through FlushAsync,
 * which a one-slot semaphore serializes. Each batch is drained and preprocessed: paths are made
 * absolute, placeholder ids and directory targets are set, and events are added for the contents
 * of new directories. The batch is kept in _unflushedEvents until a single transaction stores it,
 * so a failed write is retried with the same batch. After a successful write the
 * OnBufferFlushedAsync handlers run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Config;
using TorneTor.FileSystem.Local;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service.FileSystem
{
    public sealed class FileSystemEventBufferService : PollingBackgroundService, IFileSystemEventBufferService, IDisposable
    {
        /// <summary>
        /// Thresholds on the queued count: at 5000 a warning is logged once, and at 50000 TryBuffer
        /// rejects new events.
        /// </summary>
        private const int WARN_BUFFER_SIZE = 5000;
        private const int MAX_BUFFER_SIZE = 50000;
        /// <summary>
        /// A batch gets up to six attempts, because the sixth failure exceeds this limit; with the
        /// pause below, that is about 10 seconds of waiting before giving up.
        /// </summary>
        private const int MAX_FAILED_FLUSH_ATTEMPTS_BEFORE_EXCEPTION = 5;
        private const int WAIT_FOR_SECONDS_AFTER_FAILED_FLUSH = 2;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(FileSystemEventBufferService));

        private readonly ConcurrentQueue<FileSystemEvent> _eventBuffer = new ConcurrentQueue<FileSystemEvent>();
        /// <summary>
        /// One slot, so only one flush runs at a time, whether it comes from the poll loop or from
        /// FlushNowAsync.
        /// </summary>
        private readonly SemaphoreSlim _flushSemaphore = new SemaphoreSlim(1, 1);
        private readonly IDbExecutor _dbExecutor;

        /// <summary>
        /// Set after a warning so it is logged once each time the queue crosses WARN_BUFFER_SIZE,
        /// and cleared when the size drops below it.
        /// </summary>
        private bool _printedBufferSizeWarning;
        /// <summary>
        /// A preprocessed batch that has been taken off the queue but not yet committed, or null
        /// when no batch is pending. Retries reuse it instead of draining again.
        /// </summary>
        private FileSystemEvent[] _unflushedEvents;

        private int Size => _eventBuffer.Count;

        public event Func<CancellationToken, Task> OnBufferFlushedAsync;

        private bool IsFlushing { get; set; }
        /// <summary>
        /// Also true while a drained batch waits for a retry, even if the queue is empty.
        /// </summary>
        public bool IsBusy => IsFlushing || Size > 0 || _unflushedEvents != null;

        public FileSystemEventBufferService(IDbExecutor dbExecutor, IUncaughtExceptionResource uncaughtExceptionResource) :
            base(uncaughtExceptionResource, Constants.FileSystemEventFlushCheckInterval)
        {
            _dbExecutor = dbExecutor;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _flushSemaphore.Dispose();
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers get no exception and there is no retry here;
        /// a failed batch stays in _unflushedEvents for the next poll.
        /// </summary>
        public async Task FlushNowAsync(CancellationToken cToken)
        {
            try
            {
                int drainCount = await FlushAsync(cToken);

                if (drainCount > 0)
                {
                    _logger.Debug($"Manual flushed event queue with {drainCount} event(s)");
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"Error while performing event buffer flush", e);
            }
        }

        /// <summary>
        /// Empties only the queue; a pending batch in _unflushedEvents is still written.
        /// </summary>
        public void Clear()
        {
            _eventBuffer.Clear();
        }

        /// <summary>
        /// Non-blocking: once the queue holds MAX_BUFFER_SIZE events it returns false instead of
        /// enqueuing, and the caller must handle the rejected event.
        /// </summary>
        public bool TryBuffer(FileSystemEvent fsEvent)
        {
            if (Size < MAX_BUFFER_SIZE)
            {
                _eventBuffer.Enqueue(fsEvent);
                return true;
            }

            return false;
        }

        protected override async Task<BackgroundServiceContext> DoWorkAsync(CancellationToken cToken)
        {
            // Nothing is queued and no batch is pending, so no flush is needed.
            if (Size == 0 && _unflushedEvents == null)
            {
                return BackgroundServiceContext.Default;
            }

            if (!_printedBufferSizeWarning && Size >= WARN_BUFFER_SIZE)
            {
                _logger.Warn($"{Size} events in the file system event buffer! Try to reduce I/O load in the sync directory.");
                _printedBufferSizeWarning = true;
            }
            else if (Size < WARN_BUFFER_SIZE)
            {
                _printedBufferSizeWarning = false;
            }

            int flushAttempts = 0;
            while (true)
            {
                try
                {
                    await FlushAsync(cToken);
                    break;
                }
                catch (Exception e)
                {
                    // A cancelled token ends the retries at once by throwing
                    // OperationCanceledException instead of waiting.
                    cToken.ThrowIfCancellationRequested();

                    // Pre-increment: failures 1 to 5 wait and retry, and the sixth failure throws.
                    if (++flushAttempts > MAX_FAILED_FLUSH_ATTEMPTS_BEFORE_EXCEPTION)
                    {
                        _logger.Error($"Error while flushing event queue. We reached maximum attempts ({MAX_FAILED_FLUSH_ATTEMPTS_BEFORE_EXCEPTION}). Throwing exception.", e);
                        // The batch is given up so it does not keep IsBusy true and block later flushes.
                        _unflushedEvents = null;
                        await _uncaughtExceptionResource.HandleExceptionAsync(e, cToken);
                        throw;
                    }

                    _logger.Warn($"Error (Attempt: {flushAttempts}) during event queue flush. Waiting a bit before retry.", e);
                    // The delay also honours cancellation.
                    await Task.Delay(TimeSpan.FromSeconds(WAIT_FOR_SECONDS_AFTER_FAILED_FLUSH), cToken);
                }
            }

            return BackgroundServiceContext.Default;
        }

        private async Task<int> FlushAsync(CancellationToken cToken)
        {
            // The wait happens before IsFlushing is set, so a second caller blocks here while the
            // first flush runs.
            await _flushSemaphore.WaitAsync(cToken);

            var drain = new List<FileSystemEvent>();
            IsFlushing = true;
            int drainCount;
            try
            {
                // Drain only when no batch is pending; otherwise the earlier preprocessed batch is
                // retried as it is, and new events stay queued for the next round.
                if (_unflushedEvents == null)
                {
                    FillDrain(drain);

                    if (drain.Count == 0)
                    {
                        // The finally block still resets IsFlushing and releases the semaphore.
                        return 0;
                    }

                    OnPreFlushEvents(drain);

                    // Copied to an array so the batch survives the drain list being cleared in
                    // finally.
                    _unflushedEvents = drain.ToArray();
                }

                var events = _unflushedEvents;
                // Counts the events after preprocessing, so added child events are included; for
                // example, one queued creation of a directory with 3 entries gives 4.
                drainCount = events.Length;

                // One transaction, so a failed write leaves no rows behind and the retry does not
                // meet its own Ids.
                int flushedCount = 0;
                await _dbExecutor.TransactionalAsync<IFileSystemEventPersistence>(
                    async (p, token) => flushedCount = await p.FlushEventQueueAsync(events, token), cToken);
                // Cleared only after the commit, so an exception from the transaction leaves the
                // batch in place for the retry.
                _unflushedEvents = null;

                if (flushedCount != drainCount)
                {
                    _logger.Warn($"Buffer contains {drainCount} events but flushed only {flushedCount}. We might have lost some events.");
                }

                // Runs after the commit; handler errors are caught inside, so they never make the
                // flush count as failed.
                await TryInvokeOnBufferFlushedEventAsync(cToken);
            }
            finally
            {
                IsFlushing = false;

                drain.Clear();
                _flushSemaphore.Release();
            }

            return drainCount;
        }

        private async Task TryInvokeOnBufferFlushedEventAsync(CancellationToken cToken)
        {
            try
            {
                if (OnBufferFlushedAsync != null)
                {
                    await OnBufferFlushedAsync.InvokeAllAsync(cToken);
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Error while invoking buffer flushed event.", e);
            }
        }

        private void FillDrain(List<FileSystemEvent> drain)
        {
            drain.Clear();
            // Takes events until the queue reads empty, so events enqueued during the loop may be
            // included.
            while (_eventBuffer.TryDequeue(out var e))
            {
                drain.Add(e);
            }
        }

        /// <summary>
        /// Preprocesses each event in place and, for a created directory, inserts events for its
        /// contents in front of it.
        /// </summary>
        private void OnPreFlushEvents(IList<FileSystemEvent> events)
        {
            for (int i = 0; i < events.Count; i++)
            {
                var fsEvent = events[i];

                // The ref call works on a local, so the result is stored back into the list.
                PreprocessEvent(ref fsEvent);
                events[i] = fsEvent;

                // Skips the inserted child events, which are already preprocessed, and the loop's
                // own increment then passes the parent. Example: [A, B], where A is a new
                // directory holding subdirectory d and file f, becomes [d, f, A, B]; this returns
                // 2, i goes from 0 to 2 and then to 3, reaching B.
                i += EmitDirectoryCreationChildEvents(fsEvent, i, events);
            }
        }

        private void PreprocessEvent(ref FileSystemEvent fsEvent)
        {
            // Paths are made absolute first because the placeholder lookup and the
            // Directory.Exists checks use them.
            EnsureEventPathsSanitized(ref fsEvent);
            PrepareEventPlaceholderIdentity(ref fsEvent);
            TryDetermineTargetForChangedEvent(ref fsEvent);
        }

        private void EnsureEventPathsSanitized(ref FileSystemEvent fsEvent)
        {
            fsEvent.Path = DataPathUtils.EnsureIsAbsolutePath(fsEvent.Path);

            if (fsEvent.NewPath != null)
            {
                fsEvent.NewPath = DataPathUtils.EnsureIsAbsolutePath(fsEvent.NewPath);
            }
        }

        private void PrepareEventPlaceholderIdentity(ref FileSystemEvent fsEvent)
        {
            // A deleted item can't be read from disk, so no identity is looked up.
            if (fsEvent.Type == FileSystemEventType.DELETED)
            {
                return;
            }

            // For a rename, the item now lives at NewPath.
            var path = string.IsNullOrEmpty(fsEvent.NewPath) ? fsEvent.Path : fsEvent.NewPath;
            // The id is assigned only when the lookup succeeds; otherwise the event keeps whatever
            // id it had.
            if (Placeholder.TryGetPlaceholderIdentity(path, out Guid placeholderId))
            {
                fsEvent.AssignPlaceholderId(placeholderId.ToString());
            }
        }

        private void TryDetermineTargetForChangedEvent(ref FileSystemEvent fsEvent)
        {
            if (fsEvent.Type != FileSystemEventType.CHANGED)
            {
                return;
            }

            // Target changes to DIRECTORY only if the path is a directory at preprocessing time;
            // otherwise it stays as reported.
            if (Directory.Exists(fsEvent.Path))
            {
                fsEvent.Target = EFileSystemEventTarget.DIRECTORY;
            }
        }

        private int EmitDirectoryCreationChildEvents(FileSystemEvent fsEvent, int baseIndex, IList<FileSystemEvent> allEvents)
        {
            // Only created directories that still exist are expanded.
            if (fsEvent.Target != EFileSystemEventTarget.DIRECTORY 
                || fsEvent.Type != FileSystemEventType.CREATED 
                || !Directory.Exists(fsEvent.Path))
            {
                return 0;
            }

            FileSystemEvent[] createdDirectoryEvents, createdFileEvents;
            try
            {
                // AllDirectories covers every nesting level, so the child events need no further
                // expansion; each child takes the parent's EventTime.
                createdDirectoryEvents = Directory.EnumerateDirectories(fsEvent.Path, "*", SearchOption.AllDirectories)
                                                  .Select(o => new FileSystemEvent(FileSystemEventType.CREATED, Path.GetFullPath(o), EFileSystemEventTarget.DIRECTORY, fsEvent.EventTime))
                                                  .ToArray();

                createdFileEvents = Directory.EnumerateFiles(fsEvent.Path, "*", SearchOption.AllDirectories)
                                             .Select(o => new FileSystemEvent(FileSystemEventType.CREATED, Path.GetFullPath(o), EFileSystemEventTarget.FILE, fsEvent.EventTime))
                                             .ToArray();
            }
            catch (DirectoryNotFoundException)
            {
                // The directory can vanish between the check and the enumeration, in which case no
                // child events are added.
                return 0;
            }

            int requestedChildEvents = 0;

            foreach (var childEvent in createdDirectoryEvents)
            {
                var e = childEvent;
                PreprocessEvent(ref e);
                // Inserting at baseIndex plus the count keeps enumeration order, with directories
                // before files, and pushes the parent event after all its children.
                allEvents.Insert(baseIndex + requestedChildEvents, e);
                requestedChildEvents++;
            }
            foreach (var childEvent in createdFileEvents)
            {
                var e = childEvent;
                PreprocessEvent(ref e);
                allEvents.Insert(baseIndex + requestedChildEvents, e);
                requestedChildEvents++;
            }

            return requestedChildEvents;
        }
    }
}
