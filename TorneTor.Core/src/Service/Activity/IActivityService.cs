using System;

namespace TorneTor.Service.Activity;

/// <summary>
/// Publishes the current activity status and any operational status that overrides it.
/// </summary>
public interface IActivityService : IBackgroundService
{
    /// <summary>
    /// Gets raised whenever the ActivityStatus changes.
    /// </summary>
    event Action<ActivityStatus> OnActivityStatusChanged;

    /// <summary>
    /// The current status code.
    /// </summary>
    ActivityStatus ActivityStatus { get; }

    /// <summary>
    /// True while an operation such as a bulk change is running.
    /// </summary>
    bool HasActiveOperation { get; }
    string ActiveOperationErrorMessage { get; }

    /// <summary>
    /// Apply an operational status that overrides the regular status.
    /// Used to mark bulk changes like `REFRESH`.
    /// </summary>
    void ApplyOperationalStatus(ActivityStatus status);

    /// <summary>
    /// Drops the override, so the regular status applies again.
    /// </summary>
    void ClearOperationalStatus();
}
