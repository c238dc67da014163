using TorneTor.Rest.Clients.Timeline;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Sync;

/// <summary>
/// Maps timeline entries to handlers for one user, based on data type.
/// </summary>
public interface ITimelineDispatcherConfiguration : IDisposable
{
    /// <summary>
    /// Gets all data types currently handled by this dispatcher configuration.
    /// </summary>
    List<string> GetDispatchedTypes();

    Task DispatchAsync(TimelineEntry entry, string userId, CancellationToken cToken);

    /// <summary>
    /// Overload that also carries the id of the timeline.
    /// </summary>
    Task DispatchAsync(string timelineId, TimelineEntry entry, string userId, CancellationToken cToken);

    /// <summary>
    /// Must run before entries are dispatched.
    /// </summary>
    void Initialize();
}
