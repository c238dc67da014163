/*
 * Background worker that loads stored timeline entries, first those with FAILED status and then
 * those with NEW status. It flags redundant entries with TimelineEntrySquasher and marks them
 * SKIPPED. The rest go one by one to HandleTimelineEventAsync after being marked STARTED.
 * Connection failures become NotConnectedException and propagate out of DoWorkAsync. Cancellation
 * and temporary failures end the batch quietly, leaving entries not yet reached in their stored
 * status for a later pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.Persistence.Timeline;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Sync.Squash;
using TorneTor.Utils;
using log4net;
using Ninject;

namespace TorneTor.Service.Sync
{
    public partial class TimelineDispatcherService : ServiceComponent, ITimelineDispatcherService
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(TimelineDispatcherService));

        private readonly ITimelinePersistence _timelinePersistence;

        private readonly IConnectivityTracker _connectivityTracker;
        private readonly ITimelineDispatcherConfiguration _dispatcherConfiguration;

        /// <summary>
        /// Raised with the entry and its final status just before that status is stored.
        /// </summary>
        public event Action<TimelineEntry, TimelineEntryStatus> TimelineEventProcessed;

        [Inject]
        public TimelineDispatcherService(
            ITimelinePersistence timelinePersistence,
            IConnectivityTracker connectivityTracker,
            ITimelineDispatcherConfiguration dispatcherConfiguration)
        {
            _timelinePersistence = timelinePersistence;
            _connectivityTracker = connectivityTracker;
            _dispatcherConfiguration = dispatcherConfiguration;
        }

        /// <summary>
        /// The configuration is initialized before the persistence resets entry states; the
        /// returned task is that reset.
        /// </summary>
        public override Task InitializeAsync(CancellationToken cToken)
        {
            _dispatcherConfiguration.Initialize();
            return _timelinePersistence.ResetTimelineEntryStatesAsync(cToken);
        }


        /// <summary>
        /// Failed entries are retried before new ones are taken; the catch only logs and rethrows,
        /// so the caller still sees the connectivity loss.
        /// </summary>
        protected override async Task DoWorkAsync(CancellationToken cToken)
        {
            try
            {
                var failedEvents = await _timelinePersistence.GetEventsWithStatusAsync(TimelineEntryStatus.FAILED, cToken);
                await HandleEventsAsync(failedEvents, cToken);

                var newEvents = await _timelinePersistence.GetEventsWithStatusAsync(TimelineEntryStatus.NEW, cToken);
                await HandleEventsAsync(newEvents, cToken);
            }
            catch (NotConnectedException)
            {
                _logger.Debug("Skip handling timeline events as we're not connected to the internet.");
                throw;
            }
        }

        /// <summary>
        /// Empty input returns before the pause check and logs nothing. A fresh squasher per call
        /// keeps its redundancy state limited to this batch.
        /// </summary>
        public async Task HandleEventsAsync(IEnumerable<TimelineEntry> entries, CancellationToken cToken)
        {
            int eventCount = entries.Count();

            if (eventCount == 0)
            {
                return;
            }

            if (IsPaused)
            {
                return;
            }

            _logger.DebugFormat("Start handling {0} events...", eventCount);

            var squasher = new TimelineEntrySquasher();

            try
            {
                foreach (var (entry, isRedundant) in squasher.Apply(entries))
                {
                    // Cancellation and connectivity are checked before each entry, so a lost
                    // connection stops the batch between entries.
                    cToken.ThrowIfCancellationRequested();
                    _connectivityTracker.ThrowIfNotConnected();

                    // Redundant entries are marked SKIPPED even while paused, because only
                    // HandleEventAsync checks IsPaused for each entry.
                    if (isRedundant)
                    {
                        _logger.DebugFormat("Skipping event '{0}' ('{1}') as it was found to be redundant.", entry.Id, entry.Type);
                        await _timelinePersistence.UpdateEventStatusAsync(entry.Id, TimelineEntryStatus.SKIPPED, cToken);
                    }
                    else
                    {
                        await HandleEventAsync(entry, cToken);
                    }
                }
            }
            catch (Exception ex) when (ex.IsConnectionError())
            {
                // Connection errors leave the batch as NotConnectedException, which DoWorkAsync
                // logs and rethrows.
                throw new NotConnectedException(ex.Message, ex);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is swallowed here; entries not yet reached keep their stored
                // status.
                _logger.Warn($"Processing of {eventCount} timeline event(s) has been canceled.");
            }
            catch (Exception ex) when (ex.IsTransientIOError() || ex is Rest.Exceptions.TemporaryException)
            {
                // Transient IO and temporary REST failures end the batch with only a debug log.
                // Entries not yet reached keep FAILED or NEW and are queried again on the next
                // DoWorkAsync pass.
                _logger.Debug("Handling timeline events failed.");
            }
            catch (Exception e)
            {
                // Any other error is logged and not rethrown.
                _logger.Error("Cannot handle timeline events.", e);
            }
        }

        private async Task HandleEventAsync(TimelineEntry entry, CancellationToken cToken)
        {
            if (IsPaused)
            {
                return;
            }

            // The entry is handled only when the STARTED update reports true; otherwise it is left
            // alone.
            if (await SetProcessingStartedAsync(entry, cToken))
            {
                _logger.DebugFormat("Handling timeline event '{0}' (DocumentId: {1}, FolderId: {2}, CollectionId: {3}, Timestamp: {4})",
                    entry.Type,
                    GetDetailOrNull(entry, "document-id"),
                    GetDetailOrNull(entry, "folder"),
                    GetDetailOrNull(entry, "collection"),
                    entry.CreationDate);

                await HandleTimelineEventAsync(entry, entry.UserId, cToken);
            }
        }

        private async Task SkipObsoleteEventsAsync(TimelineEntry entry, CancellationToken cToken)
        {
            var documentId = GetDetailOrNull(entry, "document-id");
            var collectionId = GetDetailOrNull(entry, "collection");

            if (!IsDocumentRemovedEvent(entry))
            {
                TimelineEntry nextDocumentEventEntry = null;

                if (documentId != null)
                {
                    nextDocumentEventEntry = await _timelinePersistence.FindNextDocumentEventWithTypeAsync(documentId, entry.CreationDate, TimelineEvents.DOCUMENT_REMOVED_EVENTS, cToken);
                }

                if (nextDocumentEventEntry == null && collectionId != null)
                {
                    nextDocumentEventEntry = await _timelinePersistence.FindNextCollectionEventWithTypeAsync(collectionId, entry.CreationDate, TimelineEvents.DOCUMENT_REMOVED_EVENTS, cToken);
                }

                if (nextDocumentEventEntry != null)
                {
                    _logger.Info($"Event {entry} terminated, because document is already removed.");
                    await MarkEntriesAsSkippedAsync(entry, entry.CreationDate, nextDocumentEventEntry.CreationDate, cToken);
                    return;
                }
            }
        }

        private Task<bool> SetProcessingStartedAsync(TimelineEntry entry, CancellationToken cToken)
        {
            return _timelinePersistence.UpdateEventStatusAsync(entry.Id, TimelineEntryStatus.STARTED, cToken);
        }

        /// <summary>
        /// The event fires before the status is stored, so a subscriber that throws leaves the
        /// stored status unchanged.
        /// </summary>
        private Task<bool> SetProcessingEndedWithStatusAsync(TimelineEntry entry, TimelineEntryStatus status, CancellationToken cToken)
        {
            TimelineEventProcessed?.Invoke(entry, status);
            return _timelinePersistence.UpdateEventStatusAsync(entry.Id, status, cToken);
        }

        private Task MarkEntriesAsSkippedAsync(TimelineEntry entry, DateTime start, DateTime end, CancellationToken cToken)
        {
            var documentId = GetDetailOrNull(entry, "document-id");

            if (documentId == null)
            {
                return Task.CompletedTask;
            }

            return _timelinePersistence.UpdateEventStatusesForDocumentIdBetweenAsync(documentId, start, end, TimelineEntryStatus.SKIPPED, cToken);
        }

        private bool IsDocumentRemovedEvent(TimelineEntry entry)
        {
            return TimelineEvents.DOCUMENT_REMOVED_EVENTS.Contains(entry.Type);
        }

        /// <summary>
        /// Detail values must be JsonElement instances. A missing key or a C# null gives null, a
        /// JSON null gives null from GetString, and any non-string JSON value makes GetString throw
        /// InvalidOperationException.
        /// </summary>
        private static string GetDetailOrNull(TimelineEntry entry, string key)
        {
            if (!entry.Details.TryGetValue(key, out object value) || value is null)
            {
                return null;
            }

            return ((JsonElement)value).GetString();
        }

        /// <summary>
        /// Returns whatever list the dispatcher configuration gives; TimelineSyncService asks its
        /// own injected configuration for the types to fetch.
        /// </summary>
        public List<string> GetDispatchedTypes() =>
            _dispatcherConfiguration.GetDispatchedTypes();

        /// <summary>
        /// Only the configuration is disposed, and only on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _dispatcherConfiguration?.Dispose();
            }
        }
    }
}
