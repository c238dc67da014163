using TorneTor.Service.Activity;

namespace TorneTor.Resource.Suspension;

/// <summary>
/// Every value other than SUCCESS names the phase that failed, which lets callers tell a prepare
/// failure from a resume failure.
/// </summary>
public enum SuspensionResult
{
    SUCCESS,
    ERROR_CANCELED,
    ERROR_PREPARE,
    ERROR_RESUME,
    ERROR_OPERATION,
    ERROR_GENERIC,
}

/// <summary>
/// The work delegate returns a bool for its own success and receives the token passed in.
/// </summary>
public interface IServiceSuspensionResource
{
    /// <summary>
    /// Runs given work suspended, notifies via communicator.
    /// </summary>
    /// <param name="work">The action to be executed.</param>
    /// <param name="cToken">Used to cancel work.</param>
    Task<SuspensionResult> RunSuspendedAsync(ActivityStatus operationStatus, Func<CancellationToken, Task<bool>> work, CancellationToken cToken);
}
