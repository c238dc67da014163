namespace TorneTor.Rest.Clients.Folders;

/// <summary>
/// Folder listings.
/// </summary>
public interface IFoldersRestClient
{
    /// <summary>
    /// The folders visible to the user that match the parameters, by name. Throws
    /// FolderParentNotFoundException when the parent folder is gone, ForbiddenException when it
    /// is not accessible.
    /// </summary>
    Task<IList<Folder>> GetFoldersAsync(FolderFetchParams fetchParams, CancellationToken cToken);
}
