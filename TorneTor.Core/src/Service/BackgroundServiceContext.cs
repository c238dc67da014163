namespace TorneTor.Service;

/// <summary>
/// Context for background service execution control.
/// Use factory methods instead of constructor.
/// </summary>
public readonly struct BackgroundServiceContext
{
    /// <summary>
    /// Tells the host to run the service again at once rather than wait for the next polling
    /// interval.
    /// </summary>
    public bool RerunImmediately { get; }

    public static BackgroundServiceContext Default => new(false);
    public static BackgroundServiceContext ImmediateRerun => new(true);

    private BackgroundServiceContext(bool rerunImmediately)
    {
        RerunImmediately = rerunImmediately;
    }
}
