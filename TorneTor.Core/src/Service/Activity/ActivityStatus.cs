namespace TorneTor.Service.Activity;

/// <summary>
/// Overall state of the app. The numeric values are fixed explicitly, so existing values must not
/// be renumbered.
/// </summary>
public enum ActivityStatus
{
    /// <summary>
    /// The App isn't started yet or not logged in.
    /// </summary>
    IDLE = 0,

    /// <summary>
    /// The App is currently syncing.
    /// </summary>
    SYNCING = 1,

    /// <summary>
    /// The App has encountered a warning during sync.
    /// </summary>
    WARNING = 2,

    /// <summary>
    /// The App has encountered an error during sync.
    /// </summary>
    ERROR = 3,

    /// <summary>
    /// The App is offline. This means the backend isn't reachable.
    /// </summary>
    OFFLINE = 4,

    /// <summary>
    /// The App is synchronizing its initial file state for the first time since the user logged in.
    /// </summary>
    INITIAL_SYNC = 5,

    /// <summary>
    /// The App is registering the sync root during login.
    /// </summary>
    REGISTERING_SYNC_ROOT = 6,

    /// <summary>
    /// The App performs a full refresh of the current state.
    /// </summary>
    REFRESH = 7,

    /// <summary>
    /// The App isn't logged in or login has expirend.
    /// </summary>
    NOT_LOGGED_IN = 8,

    /// <summary>
    /// The App is currently logging in.
    /// </summary>
    LOGGING_IN = 9,

    /// <summary>
    /// The App is currently logging out.
    /// </summary>
    LOGGING_OUT = 10,

    /// <summary>
    /// The App is selectively syncing.
    /// </summary>
    SELECTIVE_SYNC = 11,

    /// <summary>
    /// The App has paused syncing.
    /// </summary>
    PAUSED = 12,
}
