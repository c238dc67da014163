using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Location;

/// <summary>
/// Applies user-requested visibility/availability changes for folders and collections.
/// </summary>
public interface IHiddenLocationResource
{
    /// <summary>
    /// Applies the user-requested target visibility updates to the registry and shell.
    /// </summary>
    Task<bool> ApplyVisibilityChangesAsync(IReadOnlyList<LocationStateChange> requestedChanges, CancellationToken cToken);

    /// <summary>
    /// Refreshes a single collection or folder from the remote tenant by referencing to its backend ID.
    /// </summary>
    Task RefreshFolderAsync(string userId, string folderBackendId, CancellationToken cToken);
}
