namespace TorneTor.Resource.Integrity;

/// <summary>
/// The directory method can be limited to a subtree and is optionally recursive. The sync-dir
/// method always covers the whole sync dir and assumes it is already suspended.
/// </summary>
public interface IIntegrityResource
{
    /// <summary>
    /// Ensures that the given directory is representing a snapshot truthfully, i.e. all filesystem-registry desync is resolved.
    /// Performs various filesystem operations, if *really* neccessary (such as renames).
    /// </summary>
    Task EnsureDirectoryIntegrityAsync(string directoryPath, bool recursive, CancellationToken cToken);

    /// <summary>
    /// Ensures that the sync-dir is representing a snapshot truthfully, i.e. all filesystem-registry desync is resolved.
    /// Performs various filesystem operations, if *really* neccessary (such as renames).
    /// <para>
    /// NOTE: Assumes a suspended sync-dir (due to RefreshProvider call)
    /// </para>
    /// </summary>
    Task EnsureSyncDirIntegrity(CancellationToken cToken);
}
