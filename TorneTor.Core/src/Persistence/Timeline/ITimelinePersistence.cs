/*
 * Declares asynchronous storage of timeline entries per user, with queries by status, document id,
 * collection id and event type. Each entry carries a TimelineEntryStatus that can be matched by
 * equality or inequality and updated for one entry or for a document's entries across a date
 * range.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Timeline;
using TorneTor.Rest.Clients.Timeline;
using log4net;

namespace TorneTor.Persistence.Timeline;

public interface ITimelinePersistence : IUserSQLitePersistence
{
    Task StoreTimelineEntriesAsync(List<TimelineEntry> entries, string userId, CancellationToken cToken);
    /// <summary>
    /// The nullable DateTime lets the result be absent instead of a fixed default date.
    /// </summary>
    Task<DateTime?> GetLastEventTimeForUserAsync(string userId, CancellationToken cToken);

    Task DeleteTimelineEntryAsync(string id, CancellationToken cToken);

    Task<IEnumerable<TimelineEntry>> GetEventsWithStatusAsync(TimelineEntryStatus status, CancellationToken cToken);
    /// <summary>
    /// Same status parameter as the previous query, but it selects the entries that do not have
    /// that status.
    /// </summary>
    Task<IEnumerable<TimelineEntry>> GetEventsNotWithStatusAsync(TimelineEntryStatus status, CancellationToken cToken);
    Task<IEnumerable<TimelineEntry>> GetEventsWithDocumentIdAsync(string documentId, CancellationToken cToken);

    /// <summary>
    /// Takes a start date and an array of type strings and returns one entry, not a sequence.
    /// </summary>
    Task<TimelineEntry> FindNextDocumentEventWithTypeAsync(string documentId,
        DateTime startDate,
        string[] types,
        CancellationToken cToken);

    Task<TimelineEntry> FindNextCollectionEventWithTypeAsync(string collectionId,
        DateTime startDate,
        string[] types,
        CancellationToken cToken);

    /// <summary>
    /// Yields a bool, while the ranged update below completes with no value.
    /// </summary>
    Task<bool> UpdateEventStatusAsync(string id, TimelineEntryStatus status, CancellationToken cToken);

    /// <summary>
    /// Applies one status to a document id's entries between the start and end DateTime bounds.
    /// </summary>
    Task
        UpdateEventStatusesForDocumentIdBetweenAsync(string documentId, DateTime start, DateTime end,
            TimelineEntryStatus status, CancellationToken cToken);

    Task ResetTimelineEntryStatesAsync(CancellationToken cToken);

    Task CleanUpEventsAsync(CancellationToken cToken);

    Task<bool> HasEventsForUser(string userId, CancellationToken cToken);

    Task<bool> HasEventsOfType(string timelineEventType, CancellationToken cToken);

    Task<IEnumerable<TimelineEntry>> GetEventsWithDocumentIdAndTypeAsync(string documentId, string eventType,
        CancellationToken cToken);

    Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken);

    /// <summary>
    /// Returns a long count, whereas DeleteAllWithoutUserAsync returns an int.
    /// </summary>
    Task<long> CountPendingAsync(CancellationToken cToken);
}
