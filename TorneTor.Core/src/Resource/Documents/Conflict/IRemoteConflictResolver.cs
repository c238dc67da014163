using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Documents.Conflict;

/// <summary>
/// ResolveAsync works from the entry alone. ResolveConflictAsync needs a ConflictDownloadItem that
/// was already downloaded, such as the one returned by IRemoteConflictVersionDownloader, and it
/// returns no success flag.
/// </summary>
public interface IRemoteConflictResolver
{
    /// <summary>
    /// Resolves conflict with remote version.
    /// </summary>
    Task<bool> ResolveAsync(RegistryEntry entry, CancellationToken cToken);

    /// <summary>
    /// Resolves conflict with an already downloaded remote version.
    /// </summary>
    /// <param name="entry">Original RegistryEntry pointing to the local copy.</param>
    /// <param name="conflictDownloadItem">Item with downloaded conflict document (metadata and version)</param>
    Task ResolveConflictAsync(RegistryEntry entry, ConflictDownloadItem conflictDownloadItem, CancellationToken cToken);
}
