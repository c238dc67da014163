using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Documents.Conflict;

/// <summary>
/// Resource responsible for updating backend data and previewing changes in remote document.
/// </summary>
public interface IRemoteConflictPreviewer
{
    /// <summary>
    /// Updates backend data and opens preview window for remote conflict version.
    /// </summary>
    Task<bool> DownloadAndOpenLatestRemoteVersionAsync(RegistryEntry entry, CancellationToken cToken);
}
