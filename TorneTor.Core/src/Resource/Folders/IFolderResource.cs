using TorneTor.Model.Collection;
using TorneTor.Model.Folder;

namespace TorneTor.Resource.Folders;

/// <summary>
/// Every check takes a user id, because whether a folder is shared or syncable depends on the user
/// asking.
/// </summary>
public interface IFolderResource
{
    /// <summary>
    /// Determines if any of the given folders is directly shared with the given user.
    /// </summary>
    /// <param name="folders">The folders to check.</param>
    /// <param name="userId">The ID of the user to check.</param>
    Task<bool> IsAnyFolderSharedWithUserAsync(IEnumerable<IFolderBaseData> folders, string userId, CancellationToken cToken);

    /// <summary>
    /// Determines if the given folder is part of a syncable collection for the given user.
    /// </summary>
    /// <param name="folder">The folder to check.</param>
    /// <param name="userId">The ID of the user to check.</param>
    /// <returns>True if the folder is part of a syncable collection.</returns>
    Task<bool> IsPartOfSyncableCollectionAsync(string userId, IFolderBaseData folder, CancellationToken cToken);

    /// <summary>
    /// Determines if the given folder is directly shared with the given user.
    /// </summary>
    /// <param name="folder">The folder to check.</param>
    /// <param name="userId">The ID of the user to check.</param>
    /// <returns>True if the folder is directly shared with the user.</returns>
    Task<bool> IsSharedWithUserAsync(IFolderBaseData folder, string userId, CancellationToken cToken);
}
