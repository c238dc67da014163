namespace TorneTor.Resource.Update;

/// <summary>
/// The task is long running and repeats until cToken is cancelled, waiting checkIntervalSeconds
/// seconds between checks.
/// </summary>
public interface IRegularUpdateCheckResource
{
    /// <summary>
    /// Starts a long-running task checking for updates every <code>checkIntervalSeconds</code> seconds.
    /// </summary>
    /// <param name="checkIntervalSeconds">Seconds to wait between checks.</param>
    Task StartRegularUpdateCheckAsync(int checkIntervalSeconds, CancellationToken cToken);
}
