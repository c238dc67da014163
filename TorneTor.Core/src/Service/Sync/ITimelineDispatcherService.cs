/*
 * Service component that handles batches of timeline entries and lists the data types it
 * dispatches. TimelineEventProcessed reports a processed entry together with its status.
 */
using TorneTor.Persistence.Timeline;
using TorneTor.Rest.Clients.Timeline;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Sync;

public interface ITimelineDispatcherService : IServiceComponent
{
    List<string> GetDispatchedTypes();

    Task HandleEventsAsync(IEnumerable<TimelineEntry> entries, CancellationToken cToken);

    event Action<TimelineEntry, TimelineEntryStatus> TimelineEventProcessed;
}
