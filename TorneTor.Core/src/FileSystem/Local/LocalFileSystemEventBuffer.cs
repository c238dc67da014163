using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Config;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Utils;
using log4net;

namespace TorneTor.FileSystem.Local;

/// <summary>
/// This class deals with buffering of first-level local file system events
/// that are emitted by the <see cref="LocalFileSystemWatcher"/>
/// </summary>
public sealed class LocalFileSystemEventBuffer : IDisposable
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(LocalFileSystemEventBuffer));

    /// <summary>
    /// Above this size a warning is logged, but events are still accepted.
    /// </summary>
    private const int WARN_BUFFER_SIZE = 5000;

    /// <summary>
    /// Hard limit; TryBuffer refuses events at or above this count.
    /// </summary>
    private const int MAX_BUFFER_SIZE = 50000;

    // If we have a longer sync conflict chain, we might encounter many db locks in waterfall
    private const int MAX_FAILED_FLUSH_ATTEMPTS_BEFORE_EXCEPTION = 5;

    private const int MAX_FAILED_RETRIEVAL_ATTEMPTS_BEFORE_EXCEPTION = 5;

    private const int WAIT_FOR_SECONDS_AFTER_FAILED_FLUSH = 2;

    /// <summary>
    /// Public constant; the drain below moves the whole buffer in one go and does not use it.
    /// </summary>
    public const int EVENT_DRAIN_SIZE = 1000;

    private bool _isRunning = false;

    public int Size => _eventBuffer.Count;

    public event Func<CancellationToken, Task> OnBufferFlushedAsync;

    public bool IsFlushing { get; private set; }

    public bool IsBusy => IsFlushing || Size > 0;

    private readonly ConcurrentQueue<FileSystemEvent> _eventBuffer = new();
    private const int GRACEFUL_SHUTDOWN_TIMEOUT_SECONDS = 5;
    
    /// <summary>
    /// Long-running loop started by StartDrain; holds the only background flush.
    /// </summary>
    private Task _flushTask;
    private readonly IDbExecutor _dbExecutor;
    private readonly IUncaughtExceptionResource _uncaughtExceptionResource;
    private CancellationTokenSource _drainCToken;
    
    /// <summary>
    /// Create a new instance of <see cref="LocalFileSystemEventBuffer"/>.
    /// </summary>
    public LocalFileSystemEventBuffer(IDbExecutor dbExecutor, IUncaughtExceptionResource uncaughtExceptionResource)
    {
        _dbExecutor = dbExecutor;
        _uncaughtExceptionResource = uncaughtExceptionResource;
    }

    /// <summary>
    /// Start pulling local file system events from the <see cref="LocalFileSystemEventBuffer"/> 
    /// </summary>
    public void StartDrain()
    {
        // Set before the task starts, since the loop exits as soon as it reads false.
        _isRunning = true;
        _drainCToken = new CancellationTokenSource();
        // Calling this twice replaces the token source and task without stopping the previous
        // loop.
        _flushTask = Task.Run(() => FlushEvents(_drainCToken.Token), _drainCToken.Token);
    }

    /// <summary>
    /// Stop pulling local file system events from the <see cref="LocalFileSystemEventBuffer"/>
    /// and wait for draining to finish.
    /// A graceful shutdown is attempted will cancelling when not possible.
    /// </summary>
    public void StopDrain()
    {
        if (!_isRunning)
        {
            return;
        }
        
        _isRunning = false;

        // Try graceful shutdown first, then cancel
        // as we will lose some file system events during the cancellation process
        if (!_flushTask.Wait(TimeSpan.FromSeconds(GRACEFUL_SHUTDOWN_TIMEOUT_SECONDS)))
        {
            if (!_flushTask.IsCanceled && !_drainCToken.IsCancellationRequested)
            {
                _drainCToken.Cancel();
            }
            
            try
            {
                // Cancellation surfaces as an exception from Wait, which is swallowed below; any
                // other fault propagates to the caller.
                _flushTask.Wait(TimeSpan.FromSeconds(2)); // Give some time to cancel
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException e) when (e.InnerException is OperationCanceledException)
            {
            }
        }
    }

    public void Dispose()
    {
        // The loop is not awaited; a running task is left to end through its token and is only
        // disposed if it has already completed.
        _drainCToken?.Cancel();
        _drainCToken?.Dispose();

        if (_flushTask?.IsCompleted ?? false)
        {
            _flushTask.Dispose();
        }

        _flushTask = null;
        _drainCToken = null;
    }

    /// <summary>
    /// Flush all buffered events to the database
    /// </summary>
    public Task FlushNowAsync(CancellationToken cToken)
    {
        // Runs on the caller's task, in parallel with the background loop if it is running; both
        // dequeue from the same concurrent queue.
        return FlushEvents(cToken, true);
    }

    /// <summary>
    /// Clears all buffered events
    /// </summary>
    public void Clear()
    {
        _eventBuffer.Clear();
    }

    public bool TryBuffer(FileSystemEvent fsEvent)
    {
        // Prevent the buffer from getting too big and blowing up memory usage.
        // In case the buffer is full, we will wait and try to buffer later (e.g. in the FileSystemWatcher callback)
        if (Size >= MAX_BUFFER_SIZE)
        {
            return false;
        }

        _eventBuffer.Enqueue(fsEvent);

        return true;
    }

    private async Task FlushEvents(CancellationToken cToken, bool forceFlushOnce = false)
    {
        int flushAttempts = 0;
        bool warnedThisIteration = false;
        var drain = new List<FileSystemEvent>();
        // Prepared batch of a failed write, written again on the next attempt
        FileSystemEvent[] pendingEvents = null;

        // Until we have stopped (indicated by _isRunning == false) or we did a forced flush once
        while ((forceFlushOnce) || _isRunning)
        {
            // Check if we have been cancelled during flushing
            cToken.ThrowIfCancellationRequested();

            if (Size == 0 && pendingEvents == null)
            {
                // If forced flush requested do not repeat and return
                if (forceFlushOnce)
                {
                    break;
                }
                
                // Wait until there are new events in the buffer
                await Task.Delay(Constants.FileSystemEventFlushCheckInterval, cToken);
                continue;
            }

            // The flag flips each pass that stays above the limit, so the warning is logged on
            // every second flush at most.
            if (!warnedThisIteration && Size > WARN_BUFFER_SIZE)
            {
                _logger.Warn(
                    $"{Size} events in the file system event buffer! Try to reduce I/O load in the sync directory.");
                warnedThisIteration = true;
            }
            else
            {
                warnedThisIteration = false;
            }

            try
            {
                IsFlushing = true;
                if (pendingEvents == null)
                {
                    // Move the buffered events to the flush list
                    await FillDrain(drain);

                    // Do some things like setting IDs or disk IDs before writing to the database
                    OnPreFlushEvents(drain);
                    pendingEvents = drain.ToArray();
                }

                var events = pendingEvents;
                var drainCount = events.Length;
                // The result is the count the persistence layer reports as written, compared
                // against what was drained.
                var persistedEventCount =
                    // Write on database
                    await _dbExecutor.InvokeAsync<IFileSystemEventPersistence, int>(
                        (p, token) => p.FlushEventQueueAsync(events, token), cToken);
                pendingEvents = null;

                if (persistedEventCount != drainCount)
                {
                    _logger.Warn($"Buffer contains {drainCount} events but flushed only {persistedEventCount}. We might have lost some events.");
                }
                
                if (forceFlushOnce && drainCount > 0)
                {
                    _logger.Debug(
                        $"Manual flushed event queue with {drainCount} event(s):\n- {string.Join("\n- ", drain)}");
                }

                // Reset failed attempts counter
                flushAttempts = 0;

                // Failures of the subscribers are logged inside and never count as a flush
                // failure.
                await TryInvokeOnBufferFlushedEventAsync(cToken);
            }
            catch (Exception e)
            {
                // A cancellation is rethrown as such instead of counting as a failed attempt.
                cToken.ThrowIfCancellationRequested();
                // The sixth consecutive failure is reported to the uncaught-exception handler,
                // then ends the loop by rethrowing.
                if (++flushAttempts > MAX_FAILED_FLUSH_ATTEMPTS_BEFORE_EXCEPTION)
                {
                    _logger.Error(
                        $"Error while flushing event queue. We reached maximum attempts ({MAX_FAILED_FLUSH_ATTEMPTS_BEFORE_EXCEPTION}). Throwing exception.", e);
                    // Re-throw for upstream handling
                    await _uncaughtExceptionResource.HandleExceptionAsync(e, cToken);
                    throw;
                }

                _logger.Warn($"Error (Attempt: {flushAttempts}) during event queue flush. Waiting a bit before retry.",
                    e);
                // The prepared batch of a failed write is kept and written again on the next
                // attempt.
                await Task.Delay(TimeSpan.FromSeconds(WAIT_FOR_SECONDS_AFTER_FAILED_FLUSH), cToken);
            }
            finally
            {
                IsFlushing = false;
                // Reset drain list for next iteration
                drain.Clear();
            }
            
            if (forceFlushOnce)
            {
                _logger.Warn("Manual flush finished.");
                break;
            }
        }
    }

    private async Task TryInvokeOnBufferFlushedEventAsync(CancellationToken cToken)
    {
        try
        {
            if (OnBufferFlushedAsync is not null)
            {
                // InvokeAllAsync is used so every subscriber of the multicast event is awaited.
                await OnBufferFlushedAsync.InvokeAllAsync(cToken);
            }
        }
        catch (Exception e)
        {
            _logger.Warn("Error while invoking buffer flushed event.", e);
        }
    }

    /// <summary>
    /// Fills the given drain list with all events from the buffer.
    /// </summary>
    private async Task FillDrain(List<FileSystemEvent> drain)
    {
        drain.Clear();

        // record failed retrieval attempts but limit them to avoid an infinite loop
        int retrievalAttempts = 0;

        // while there is still something in the buffer
        while (Size > 0)
        {
            FileSystemEvent fsEvent;
            // TryDequeue can fail when another flush took the element after the Size check.
            while (!_eventBuffer.TryDequeue(out fsEvent))
            {
                // Another flush emptied the buffer in the meantime
                if (Size == 0)
                {
                    return;
                }

                // The retry count spans the whole fill, not each element, so five failures across
                // one drain throw.
                if (retrievalAttempts >= MAX_FAILED_RETRIEVAL_ATTEMPTS_BEFORE_EXCEPTION)
                {
                    throw new Exception("Cannot retrieve element from buffer.");
                }

                // failed, maybe not everything was flushed yet, retry
                await Task.Delay(100);
                retrievalAttempts++;
            }

            drain.Add(fsEvent);
        }
    }

    private void OnPreFlushEvents(IList<FileSystemEvent> events)
    {
        for (int eI = 0; eI < events.Count; eI++)
        {
            var fsEvent = events[eI];

            // The order matters: paths become absolute before the placeholder lookup and directory
            // checks use them.
            EnsureEventPathsSanitized(ref fsEvent);
            PrepareEventPlaceholderIdentity(ref fsEvent);
            TryDetermineTargetForChangedEvent(ref fsEvent);

            events[eI] = fsEvent;
            
            // Skip the inserted children to prevent re-buffering of the same events
            eI += EmitDirectoryCreationChildEvents(fsEvent, eI, events);
        }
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
        // A deleted path no longer exists on disk, so no placeholder identity can be read.
        if (fsEvent.Type == FileSystemEventType.DELETED)
        {
            return;
        }

        // For a rename the identity is read from the new path, where the item now lives.
        if (!Placeholder.TryGetPlaceholderIdentity(string.IsNullOrEmpty(fsEvent.NewPath) ? fsEvent.Path : fsEvent.NewPath,
                out var placeholderId))
        {
            return;
        }

        fsEvent.AssignPlaceholderId(placeholderId.ToString());
    }

    private void TryDetermineTargetForChangedEvent(ref FileSystemEvent fsEvent)
    {
        if (fsEvent.Type != FileSystemEventType.CHANGED)
        {
            return;
        }

        // The file system watcher does not say whether a changed path is a directory, so it is
        // checked on disk at flush time.
        if (Directory.Exists(fsEvent.Path))
        {
            fsEvent.Target = EFileSystemEventTarget.DIRECTORY;
        }
    }
    
    /// <summary>
    /// Inserts emitted directory and file creation events for the child objects
    /// of the directory creation <see cref="fsEvent"/>.
    /// </summary>
    /// <param name="fsEvent">The directory creation event.</param>
    /// <param name="baseIndex">The base index of the directory creation event to calculate the next insert position.</param>
    /// <param name="allEvents">The list of events to insert the child events into.</param>
    /// <returns>The number of inserted events.</returns>
    private int EmitDirectoryCreationChildEvents(FileSystemEvent fsEvent, int baseIndex,
        IList<FileSystemEvent> allEvents)
    {
        // Only directory creations still on disk are expanded, e.g. a folder copied in with its
        // contents in place.
        if (fsEvent.Target != EFileSystemEventTarget.DIRECTORY ||
            fsEvent.Type != FileSystemEventType.CREATED ||
            !Directory.Exists(fsEvent.Path))
        {
            return 0;
        }

        IEnumerable<FileSystemEvent> subDirEvents;
        IEnumerable<FileSystemEvent> subFileEvents;
        try
        {
            // Enumerate and transform sub dir and file events
            subDirEvents = Directory.EnumerateDirectories(fsEvent.Path, "*", SearchOption.AllDirectories)
                .Select(o =>
                    new FileSystemEvent(
                        FileSystemEventType.CREATED,
                        Path.GetFullPath(o),
                        EFileSystemEventTarget.DIRECTORY,
                        fsEvent.EventTime
                    )
                );
            subFileEvents = Directory.EnumerateFiles(fsEvent.Path, "*", SearchOption.AllDirectories)
                .Select(o =>
                    new FileSystemEvent(
                        FileSystemEventType.CREATED,
                        Path.GetFullPath(o),
                        EFileSystemEventTarget.FILE,
                        fsEvent.EventTime
                    )
                );
        }
        catch (DirectoryNotFoundException)
        {
            // This event was never handled ->
            // Whatever might have been in here is not there anymore
            // Skip the whole directory tree as events must be gone too
            return 0;
        }
           
        // Be aware that the dir events need to be inserted before the file events
        int eventIndex = baseIndex + 1;
        int insertCount = 0;
        foreach (var childDirEvent in subDirEvents)
        {
            var childEvent = childDirEvent;
            PrepareEventPlaceholderIdentity(ref childEvent);
            allEvents.Insert(eventIndex, childEvent);
            eventIndex++;
            // This is the actual inserted amount
            insertCount++;
        }

        foreach (var childFileEvent in subFileEvents)
        {
            var childEvent = childFileEvent;
            PrepareEventPlaceholderIdentity(ref childEvent);
            allEvents.Insert(eventIndex, childEvent);
            eventIndex++;
            // This is the actual inserted amount
            insertCount++;
        }

        // E.g. a new folder holding two subfolders and three files returns five.
        return insertCount;
    }
}
