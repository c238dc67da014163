/*
 * Runs as a recurring service step that turns persisted file system events into endpoint calls.
 * Each run flushes the event buffer, reads the pending events and only continues once the newest
 * event is old enough and the buffer is idle. It then filters out expected events, collapses the
 * rest through FileSystemEventChainBuilder and sends each result, in event-time order, to the
 * endpoint registered for its event type. Finally it removes every pending event it read and
 * queues the failed ones again. Endpoint types are registered during initialization and resolved
 * through the resolution root on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Local;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Resource;
using TorneTor.Resource.Settings;
using TorneTor.Service.FileSystem.Endpoints;
using TorneTor.Utils;
using log4net;
using Ninject.Syntax;

namespace TorneTor.Service.FileSystem;

public class FileSystemEventConsumerService : ServiceComponent, IFileSystemEventConsumerService
{
    private readonly IFileSystemEventBufferService _fsBufferService;
    private readonly IFileSystemEventPersistence _eventPersistence;
    private readonly IExpectedFileSystemEvents _expectedEvents;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly ITimeResource _timeResource;
    private readonly IConstantsResource _constantsResource;
    private readonly IResolutionRoot _resolutionRoot;
    private readonly ILog _logger = LogManager.GetLogger(typeof(FileSystemEventConsumerService));
    /// <summary>
    /// Maps each event type to the endpoint type that handles it. Only types are stored, and
    /// InvokeEndpointWithEventAsync resolves an instance from them.
    /// </summary>
    private readonly Dictionary<FileSystemEventType, Type> _registeredEventEndpoints = [];

    public FileSystemEventConsumerService(
        IFileSystemEventBufferService fsBufferService,
        IFileSystemEventPersistence eventPersistence,
        IResolutionRoot resolutionRoot, 
        IExpectedFileSystemEvents expectedEventPersistence,
        IPlaceholderResource placeholderResource,
        ITimeResource timeResource, 
        IConstantsResource constantsResource)
    {
        _fsBufferService = fsBufferService;
        _eventPersistence = eventPersistence;
        _resolutionRoot = resolutionRoot;
        _expectedEvents = expectedEventPersistence;
        _placeholderResource = placeholderResource;
        _timeResource = timeResource;
        _constantsResource = constantsResource;
    }

    public override Task InitializeAsync(CancellationToken cToken)
    {
        RegisterDefaultEndpoints();
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        _registeredEventEndpoints.Clear();
    }

    public virtual Task InvokeEndpointWithEventAsync(FileSystemEventType eventType, FileSystemEvent fsEvent, CancellationToken cToken)
    {
        // An event type with no registered endpoint causes an ArgumentException here, so
        // registration has to happen before any event is sent.
        if (!_registeredEventEndpoints.TryGetValue(eventType, out var endPointType))
        {
            throw new ArgumentException($"No file system event endpoint of type {eventType} registered.");
        }

        return (_resolutionRoot.SafeGet(endPointType) as IFileSystemEventEndpoint)
            .ProcessEventAsync(fsEvent, cToken);
    }

    protected override async Task DoWorkAsync(CancellationToken cToken)
    {
        // Flushing first moves events still held in the buffer into persistence, so they are
        // included in this run.
        await _fsBufferService.FlushNowAsync(cToken);

        // The events are read into an array so that the same set is checked, collapsed and later
        // removed.
        var pendingFsEvents = (await _eventPersistence.GetPendingEventsAsync(cToken)).ToArray();
        if (!ShouldProcessNextEventBatch(pendingFsEvents))
        {
            return;
        }

        var fsEvents = _expectedEvents.FilterExpectedEvents(pendingFsEvents);
        _logger.Debug("Events pre collapse:\n" + string.Join("\n", fsEvents.Select(e=>e)));

        var chainedAndCollapsedEvents = FileSystemEventChainBuilder.Create(fsEvents).CollapseAllChains(cToken).ToArray();
        _logger.Debug("Events post collapse:\n" + string.Join("\n", chainedAndCollapsedEvents.Select(e => e)));

        _logger.Debug($"Found {fsEvents.Count()} pending file system events, {chainedAndCollapsedEvents.Count()} distinct events after squash.");

        var failedEvents = new List<FileSystemEvent>();
        foreach (var pendingEvent in chainedAndCollapsedEvents)
        {
            cToken.ThrowIfCancellationRequested();

            _logger.Debug($"Processing {pendingEvent.Type} event on '{Obfuscator.Path(pendingEvent.Path)}' (Identity: {pendingEvent.PlaceholderId})");
            // A failed event is marked and kept for retry, and the loop continues with the
            // remaining events.
            if (!await ProcessEventAsync(pendingEvent, cToken))
            {
                // Error occured during processing
                pendingEvent.MarkFailed();
                failedEvents.Add(pendingEvent);
            }
            else
            {
                _logger.Debug($"Done processing {pendingEvent.Type} event on '{Obfuscator.Path(pendingEvent.Path)}'");
            }
        }

        // Remove the previously pending events
        foreach (var fsEvent in pendingFsEvents)
        {
            // Every event that was read is removed, including those dropped by filtering or merged
            // by collapsing. The collapsed events take their place. If cancellation throws inside
            // the loop above, this step does not run and the events stay pending for the next run.
            await _eventPersistence.RemoveEventAsync(fsEvent, cToken);
        }

        // Re-add failed events, if any
        if (failedEvents.Count > 0)
        {
            _logger.Debug("Failed events:\n" + string.Join("\n", failedEvents.Select(e=>e)));
            await _eventPersistence.FlushEventQueueAsync(failedEvents.ToArray(), cToken);
        }
    }
    
    private bool ShouldProcessNextEventBatch(IEnumerable<FileSystemEvent> pendingEvents)
    {
        // No pending events, nothing to do
        if (!pendingEvents.Any() || _fsBufferService.IsBusy)
        {
            return false;
        }

        // There was a pending event, ensure that the buffered events are old enough to be processed
        var lastPendingEvent = pendingEvents.Last();
        // For example, with a delay of 2 s and a last event 1 s old, the result is false, so the
        // batch waits.
        return _timeResource.UtcNow - lastPendingEvent.EventTime >=
               _constantsResource.FileSystemEventProcessingDelay;
    }

    private async Task<bool> ProcessEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
    {
        // The continuation turns a faulted task into false instead of rethrowing its exception.
        return await ProcessFileSystemEventAsync(fsEvent, cToken)
            .ContinueWith(t => { return t.Exception == null; }, cToken);
    }

    protected virtual void RegisterDefaultEndpoints()
    {
        // Each endpoint's own EndpointType decides which event type it handles. A second endpoint
        // reporting the same type throws.
        RegisterEndpoint<IFileCreatedEndpoint>();
        RegisterEndpoint<FileDeletedEndpoint>();
        RegisterEndpoint<FileChangedEndpoint>();
        RegisterEndpoint<FileAttributeChangedEndpoint>();
        RegisterEndpoint<FileRenamedEndpoint>();
    }

    private void RegisterEndpoint <T>() where T:IFileSystemEventEndpoint
    {
        // The endpoint is resolved once here only to read its EndpointType.
        var endPoint = _resolutionRoot.SafeGet<T>();
        ArgumentNullException.ThrowIfNull(endPoint, nameof(endPoint));

        if (!_registeredEventEndpoints.TryAdd(endPoint.EndpointType, typeof(T)))
        {
            throw new ArgumentException(
                $"A file system event endpoint of type {endPoint.EndpointType} has already been registered.");
        }
    }

    private async Task ProcessFileSystemEventAsync(FileSystemEvent fsEvent, CancellationToken cToken)
    {
        // A path that the system-file check has handled skips the endpoint completely.
        if (await PreprocessSystemFileEventAsync(fsEvent.Path, cToken))
        {
            return;
        }

        await InvokeEndpointWithEventAsync(fsEvent.Type, fsEvent, cToken);
    }

    private async Task<bool> PreprocessSystemFileEventAsync(string path, CancellationToken cToken)
    {
        // File.Exists is false for directories and for paths that no longer exist, so those events
        // go on to their endpoint.
        if (!File.Exists(path))
        {
            return false;
        }

        var attributes = File.GetAttributes(path);
        if (!attributes.HasFlag(FileAttributes.System))
        {
            return false;
        }

        if (Placeholder.IsPlaceholder(path))
        {
            // An excluded placeholder counts as handled with nothing done. Any other system file
            // gets an ignored placeholder.
            if (Placeholder.FromEntry(path).IsExcluded)
            {
                return true;
            }
        }

        await _placeholderResource.CreateIgnoredPlaceholderAsync(path, cToken, false);
        return true;
    }
}
