/*
 * Watches a sync directory with four FileSystemWatcher instances: file names, directory names,
 * attributes and last-write times. Each one converts its notifications into FileSystemEvent values
 * and pushes them into the shared event buffer. While paused, events are logged and discarded.
 * When the buffer refuses an event, it is dropped and counted. The first watcher error is handed
 * to the uncaught exception resource once. Each flush of the event buffer resets the storage
 * tracker.
 */
using TorneTor.Service.FileSystem;
using TorneTor.Utils;
using log4net;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.FileSystem.Local;

public sealed class LocalFileSystemWatcher : ILocalFileSystemWatcher, IDisposable
{
    /// <summary>
    /// Applied to each of the four watchers separately by CreateWatcher.
    /// </summary>
    private const int BUFFER_SIZE = 245760; // 240kb

    private static readonly ILog _logger = LogManager.GetLogger(typeof(LocalFileSystemWatcher));

    /// <summary>
    /// These stay null until Start. Dispose disposes them and sets them back to null.
    /// </summary>
    private FileSystemWatcher? _fileSystemWatcherFiles;
    private FileSystemWatcher? _fileSystemWatcherDirectories;
    private FileSystemWatcher? _fileSystemWatcherAttributes;
    private FileSystemWatcher? _fileSystemWatcherChange;
    private readonly IFileSystemEventBufferService _eventBuffer;
    private readonly IStorageTracker _storageTracker;
    private readonly Resource.ErrorHandling.IUncaughtExceptionResource _uncaughtExceptionResource;
    /// <summary>
    /// BufferEvent reads this to drop events, and CreateWatcher reads it to decide whether a new
    /// watcher starts enabled.
    /// </summary>
    private bool _isPaused;
    /// <summary>
    /// Set only at the end of Start. It guards AwaitNext, Pause and Resume from touching watchers
    /// that don't exist yet.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked. This class never sets it back to 0, so only
    /// the first error over the object's lifetime is escalated.
    /// </summary>
    private int _errorHandled;

    /// <summary>
    /// Counts events refused by a full buffer. Pause and Resume both reset it to zero.
    /// </summary>
    private long DroppedEvents { get; set; }

    public LocalFileSystemWatcher(
        IStorageTracker storageTracker,
        Resource.ErrorHandling.IUncaughtExceptionResource uncaughtExceptionResource,
        IFileSystemEventBufferService fsEventBufferService)
    {
        _eventBuffer = fsEventBufferService;
        _storageTracker = storageTracker;
        _uncaughtExceptionResource = uncaughtExceptionResource;
    }

    /// <summary>
    /// Each watcher gets one NotifyFilter, so the handler that fires fixes the event's target.
    /// Renames and creations from the file-name watcher are tagged FILE, and those from the
    /// directory-name watcher are tagged DIRECTORY.
    /// </summary>
    public void Start(string syncDir)
    {
        _fileSystemWatcherFiles = CreateWatcher(in syncDir);
        _fileSystemWatcherFiles.NotifyFilter = NotifyFilters.FileName;
        _fileSystemWatcherFiles.Created += OnFileCreated;
        _fileSystemWatcherFiles.Renamed += OnFileRenamed;
        _fileSystemWatcherFiles.Deleted += OnFileDeleted;

        _fileSystemWatcherDirectories = CreateWatcher(in syncDir);
        _fileSystemWatcherDirectories.NotifyFilter = NotifyFilters.DirectoryName;
        _fileSystemWatcherDirectories.Created += OnDirectoryCreated;
        _fileSystemWatcherDirectories.Renamed += OnDirectoryRenamed;
        _fileSystemWatcherDirectories.Deleted += OnDirectoryDeleted;

        _fileSystemWatcherAttributes = CreateWatcher(in syncDir);
        _fileSystemWatcherAttributes.NotifyFilter = NotifyFilters.Attributes;
        _fileSystemWatcherAttributes.Changed += OnFileOrDirectoryAttributeChange;

        _fileSystemWatcherChange = CreateWatcher(in syncDir);
        _fileSystemWatcherChange.NotifyFilter = NotifyFilters.LastWrite;
        _fileSystemWatcherChange.Changed += OnFileOrDirectoryChanged;

        _eventBuffer.OnBufferFlushedAsync += OnBufferFlushedAsync;
        _isInitialized = true;
    }

    /// <summary>
    /// Waits on the four watchers one after another, each for up to timeout milliseconds. With a
    /// timeout of 1000 the call can take up to 4000 ms. Before Start, it returns at once.
    /// </summary>
    public void AwaitNext(int timeout)
    {
        if (!_isInitialized)
        {
            // noop
            return;
        }

        _fileSystemWatcherFiles!.WaitForChanged(WatcherChangeTypes.All, timeout);
        _fileSystemWatcherDirectories!.WaitForChanged(WatcherChangeTypes.All, timeout);
        _fileSystemWatcherAttributes!.WaitForChanged(WatcherChangeTypes.All, timeout);
        _fileSystemWatcherChange!.WaitForChanged(WatcherChangeTypes.All, timeout);
    }

    /// <summary>
    /// Only the flush subscription is removed. The watchers keep raising events until Pause or
    /// Dispose.
    /// </summary>
    public void Stop()
    {
        _eventBuffer.OnBufferFlushedAsync -= OnBufferFlushedAsync;
    }

    /// <summary>
    /// Null-safe, so it can run before Start or more than once.
    /// </summary>
    public void Dispose()
    {
        _fileSystemWatcherFiles?.Dispose();
        _fileSystemWatcherFiles = null;
        _fileSystemWatcherAttributes?.Dispose();
        _fileSystemWatcherAttributes = null;
        _fileSystemWatcherDirectories?.Dispose();
        _fileSystemWatcherDirectories = null;
        _fileSystemWatcherChange?.Dispose();
        _fileSystemWatcherChange = null;
    }

    private void Reset()
    {
        DroppedEvents = 0;
    }

    /// <summary>
    /// The flag is set before the watchers are disabled, so events that arrive in between are
    /// dropped by BufferEvent. Before Start only the flag changes, and CreateWatcher then creates
    /// the watchers disabled.
    /// </summary>
    public void Pause()
    {
        _isPaused = true;
        if (_isInitialized)
        {
            _fileSystemWatcherFiles!.EnableRaisingEvents = false;
            _fileSystemWatcherAttributes!.EnableRaisingEvents = false;
            _fileSystemWatcherDirectories!.EnableRaisingEvents = false;
            _fileSystemWatcherChange!.EnableRaisingEvents = false;
        }
        Reset();
    }

    /// <summary>
    /// Mirrors Pause. Before Start, clearing the flag makes the watchers that Start creates raise
    /// events immediately.
    /// </summary>
    public void Resume()
    {
        _isPaused = false;
        if (_isInitialized)
        {
            _fileSystemWatcherFiles!.EnableRaisingEvents = true;
            _fileSystemWatcherAttributes!.EnableRaisingEvents = true;
            _fileSystemWatcherDirectories!.EnableRaisingEvents = true;
            _fileSystemWatcherChange!.EnableRaisingEvents = true;
        }
        Reset();
    }

    private void OnFileRenamed(object source, RenamedEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.FILE);
    }

    private void OnFileCreated(object source, FileSystemEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.FILE);
    }

    private void OnFileDeleted(object source, FileSystemEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.FILE);
    }

    private void OnDirectoryRenamed(object source, RenamedEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.DIRECTORY);
    }

    private void OnDirectoryCreated(object source, FileSystemEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.DIRECTORY);
    }

    private void OnDirectoryDeleted(object source, FileSystemEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.DIRECTORY);
    }

    /// <summary>
    /// Last-write changes are tagged FILE whether the path is a file or a directory.
    /// </summary>
    private void OnFileOrDirectoryChanged(object source, FileSystemEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.FILE);
    }

    private void OnFileOrDirectoryAttributeChange(object source, FileSystemEventArgs eventArgs)
    {
        BufferEvent(eventArgs, EFileSystemEventTarget.ATTRIBUTES_ONLY);
    }

    /// <summary>
    /// Buffer overflow is logged as a warning and other errors as errors. Either way, only the
    /// caller that moves the flag from 0 to 1 escalates. Later errors are only logged.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e)
    {
        var exception = e.GetException();
        if (exception is InternalBufferOverflowException)
        {
            _logger.Warn($"File system watcher buffer overflow. Can't keep up! Too many file system changes.");
        }
        else
        {
            _logger.Error($"File system watcher error", exception);
        }

        if (Interlocked.CompareExchange(ref _errorHandled, 1, 0) != 0)
        {
            // already being handled, got a second error event
            // noop
            return;
        }

        // Escalation runs on the thread pool without cancellation, so the watcher's callback
        // thread isn't held. The returned task is discarded here.
        _ = Task.Run(() => _uncaughtExceptionResource.HandleExceptionAsync(exception, CancellationToken.None));
    }

    private void BufferEvent(
        FileSystemEventArgs rawEvent,
        EFileSystemEventTarget target)
    {
        BufferEvent(FileSystemEvent.FromEventArgs(rawEvent, target));
    }

    /// <summary>
    /// Paused events are dropped without counting. A refused TryBuffer logs a warning and
    /// increments DroppedEvents.
    /// </summary>
    private void BufferEvent(FileSystemEvent fsEvent)
    {
        if (_isPaused)
        {
            _logger.Debug($"File system watcher paused. Ignoring event {fsEvent.Type} on {fsEvent.Path.Path()}{(fsEvent.Type == FileSystemEventType.RENAMED ? " -> " + fsEvent.NewPath.Path() : "")}");
            return;
        }

        _logger.Debug($"Buffer event {fsEvent.Type} on {fsEvent.Path.Path()}{(fsEvent.Type == FileSystemEventType.RENAMED ? " -> " + fsEvent.NewPath.Path() : "")} ThreadId: {Environment.CurrentManagedThreadId}");
        bool isBuffered = _eventBuffer.TryBuffer(fsEvent);
        if (isBuffered)
        {
            return;
        }

        // sad path
        _logger.Warn($"Event buffer at capacity! We can't keep up. Dropping file system events!");
        DroppedEvents++;
    }

    /// <summary>
    /// Every buffer flush resets the storage tracker through its dispatcher.
    /// </summary>
    private Task OnBufferFlushedAsync(CancellationToken cToken)
    {
        return _storageTracker.ResetAsync(cToken);
    }

    /// <summary>
    /// Watches the whole tree under syncDir. Raising starts immediately unless paused, and the
    /// shared OnError handler is attached to every watcher.
    /// </summary>
    private FileSystemWatcher CreateWatcher(in string syncDir)
    {
        var watcher = new FileSystemWatcher
        {
            Path = syncDir,
            IncludeSubdirectories = true,
            Filter = "*.*"
        };
        watcher.Error += OnError;
        watcher.InternalBufferSize = BUFFER_SIZE;
        watcher.EnableRaisingEvents = !_isPaused;

        return watcher;
    }
}
