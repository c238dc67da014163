using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Documents.Conflict;

/// <summary>
/// Resource responsible for updating backend data and downloading remote document conflicting versions.
/// </summary>
public interface IRemoteConflictVersionDownloader
{
    /// <summary>
    /// Updates backend data and downloads remote document version causing a <code>RemoteConflict</code>.
    /// </summary>
    Task<ConflictDownloadItem> DownloadRemoteConflictVersionAsync(RegistryEntry entry, CancellationToken cToken);
}
