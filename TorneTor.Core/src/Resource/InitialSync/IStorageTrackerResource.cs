namespace TorneTor.Resource.InitialSync;

/// <summary>
/// Must be called while a CoordinateSuspend is active, because flushing unsuspends the directory.
/// </summary>
public interface IStorageTrackerResource
{
    /// <summary>
    /// Runs asynchronous cleanup of storage tracker events on the given path by unsuspending that path.
    /// In doing so, it will process FileSystemEvents which would have otherwise been swallowed while trying to
    /// apply the suspension file attribute to the directory.
    ///
    /// Requires an active CoordinateSuspend call, e.g. to secure a consistent environment, and to avoid weird/dangerous
    /// behavior caused by interruptions of the events earlier caused by applying/removing suspension file attributes.
    /// </summary>
    Task<bool> FlushTrackerEventsForDirectoryAsync(string dirPath, CancellationToken cToken);
}
