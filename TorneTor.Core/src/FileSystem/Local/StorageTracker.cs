using TorneTor.Common.Utils;
using TorneTor.FileSystem.Util;
using TorneTor.Service.Dispatching;
using TorneTor.Service.FileSystem;
using TorneTor.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace TorneTor.FileSystem.Local;

/// <summary>
/// Thrown when the tracker reports that tracking was lost, which means the tracked events are
/// incomplete.
/// </summary>
public sealed class StorageTrackerBufferOverrunException : Exception
{
    public StorageTrackerBufferOverrunException(string message)
        : base(message) { }
}

public sealed class StorageTrackerException : Exception
{
    public StorageTrackerException(string message)
        : base(message) { }
}

/// <summary>
/// Reads changes from the Windows storage change tracker. All tracker and reader calls go through
/// the COM dispatcher so they run on one thread.
/// </summary>
public class StorageTracker : IStorageTracker
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(StorageTracker));

    private readonly IFileSystemEventBufferService _fsEventBufferService;
    private readonly ICOMDispatchingService _comDispatcher;
    private readonly IFileUtils _fileUtils;
    private StorageLibraryChangeTracker? _changeTracker;
    private StorageLibraryChangeReader? _changeReader;
    private string? _targetDirectory;

    public bool IsTrackerAvailable { get; private set; }

    public StorageTracker(
        IFileSystemEventBufferService fsEventBufferService,
        ICOMDispatchingService comDispatcher,
        IFileUtils fileUtils)
    {
        _fsEventBufferService = fsEventBufferService;
        _comDispatcher = comDispatcher;
        _fileUtils = fileUtils;
    }

    public Task StartTrackerAsync(string targetDirectory, CancellationToken cToken)
    {
        ArgumentNullException.ThrowIfNull(targetDirectory);

        _targetDirectory = targetDirectory;
        // A buffer flush resets the tracker so it only holds changes made after the watcher's
        // events were handled.
        _fsEventBufferService.OnBufferFlushedAsync += OnBufferFlushedAsync;
        // dispatch initialization to the main thread (or in this case to the background thread in the batch processing queue)
        // in other words: since we're initializing our tracker here, we want everything tracker related to be done throughout our lifetime
        // on a dedicated, synchronized thread - performing fswatcher & changetracker are unfortunately not thread safe
        return _comDispatcher.DispatchAsync(StartTrackingInternal, cToken);
    }

    private async Task StartTrackingInternal(CancellationToken cToken)
    {
        try
        {
            ValidateTargetDirectoryPath();
            _changeTracker = await LoadTrackerAsync(_targetDirectory!, cToken);
            _changeTracker.Enable();
            _changeReader = LoadReader();
            // Set only after tracker, enable and reader all succeed; any failure clears it and
            // rethrows to the caller.
            IsTrackerAvailable = true;
        }
        catch
        {
            IsTrackerAvailable = false;
            throw;
        }
    }

    public async Task<IReadOnlyList<FileSystemEvent>> ReadTrackedEventsAsync(CancellationToken cToken)
    {
        return await _comDispatcher.DispatchAsync(ReadEventsAsync, cToken);
    }

    public Task ResetAsync(CancellationToken cToken)
    {
        // dispatch reset to the main thread (or in this case to the background thread in the batch processing queue)
        // in other words: reset needs to be synchronized with event bufferring (= main thread)
        // performing AcceptChanges and Reset should always be on the same thread unless regular, concurrency safe operations are used
        return _comDispatcher.DispatchAsync(ResetInternalAsync, cToken);
    }

    private async Task ResetInternalAsync(CancellationToken cToken)
    {
        try
        {
            if (_changeTracker == null)
            {
                _logger.Debug($"Not resetting tracker events. Tracker has not been initialized.");
                return;
            }

            if (!IsTrackerAvailable)
            {
                _logger.Debug($"Not resetting tracker events. Tracker is not available.");
                return;
            }

            // read events before reset to attempt to restore sync if a buffer overrun occurs
            try { await ReadEventsAsync(cToken); } catch { }

            _changeTracker.Reset();
        }
        catch (Exception e)
        {
            _logger.Debug($"Error while resetting storage tracker.", e);
        }
    }

    private void ValidateTargetDirectoryPath()
    {
        // A relative path throws here before any directory lookup or tracker access.
        if (!Path.IsPathFullyQualified(_targetDirectory))
        {
            throw new ArgumentException("Target directory '" + _targetDirectory!.Path() + "' must be an absolute path.");
        }

        if (!_fileUtils.DirectoryExists(_targetDirectory))
        {
            throw new DirectoryNotFoundException("Target directory '" + _targetDirectory.Path() + "' does not exist.");
        }
    }

    private StorageLibraryChangeReader LoadReader()
    {
        var reader = _changeTracker!.GetChangeReader();
        if (reader == null)
        {
            throw new StorageTrackerException("Failed to retrieve storage change reader for root directory.");
        }

        return reader;
    }

    public async Task<StorageLibraryChangeTracker> LoadTrackerAsync(string targetDirectory, CancellationToken cToken)
    {
        if (!_fileUtils.DirectoryExists(targetDirectory))
        {
            throw new DirectoryNotFoundException($"Target directory '{targetDirectory.Path()}' does not exist.");
        }

        StorageFolder root = await WinRTUtils.GetStorageFolderAsync(targetDirectory, cToken);
        if (root == null)
        {
            throw new StorageTrackerException($"Failed to retrieve storage folder for root directory '{targetDirectory.Path()}'.");
        }

        StorageLibraryChangeTracker tracker = root.TryGetChangeTracker();
        if (tracker == null)
        {
            throw new StorageTrackerException($"Failed to retrieve storage change tracker for root directory '{targetDirectory.Path()}'.");
        }

        return tracker;
    }

    private async Task<List<FileSystemEvent>> ReadEventsAsync(CancellationToken cToken)
    {
        // ensure that the tracker is enabled, otherwise the reader will always return no readable changes
        _changeTracker!.Enable();

        // Changes are accepted right after reading, before they are converted, so an exception
        // later in this method does not bring them back.
        IReadOnlyList<StorageLibraryChange> changes = await _changeReader!.ReadBatchAsync().AsTask(cToken);
        await _changeReader.AcceptChangesAsync().AsTask(cToken);

        var list = new List<FileSystemEvent>();

        foreach (StorageLibraryChange change in changes)
        {
            if (change.ChangeType == StorageLibraryChangeType.ChangeTrackingLost)
            {
                // The tracker is reset before throwing, so later reads start from a fresh state;
                // the caller has to resync the root folder.
                _changeTracker.Reset();
                // This occurs when
                // - n moves were queued at once, this is weird, but happens for example when a folder is moved to the library root folder
                // - our queued deletion events exceed a certain number and the change tracker's internal cache overruns
                // - possible further reasons
                // Restarting and refetching / resyncing the contents of our library root folder is the fix.
                throw new StorageTrackerBufferOverrunException("Events have been lost. Buffer overrun.");
            }

            // Deletions and moves out of the library are never returned from here.
            if (IsDeletionEvent(change))
            {
                continue;
            }

            var evt = FileSystemEvent.FromStorageEvent(change);
            if (evt == null)
            {
                // Change types that cannot be mapped to an event are logged and skipped rather
                // than failing the whole batch.
                _logger.Debug($"Skipping unknown event of type '{change.ChangeType}' for '{change.Path.Path()}'.");
                continue;
            }

            list.Add(evt.Value);
        }

        return list;
    }

    private static bool IsDeletionEvent(StorageLibraryChange change)
    {
        return change.ChangeType is StorageLibraryChangeType.Deleted or
            StorageLibraryChangeType.MovedOutOfLibrary;
    }

    private Task OnBufferFlushedAsync(CancellationToken cToken)
    {
        return ResetAsync(cToken);
    }
}
