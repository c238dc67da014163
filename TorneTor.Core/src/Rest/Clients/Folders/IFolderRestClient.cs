using TorneTor.Model.Registry;
using TorneTor.Rest.Clients.Collections;

namespace TorneTor.Rest.Clients.Folders;

/// <summary>
/// Calls on one folder, each on behalf of the given user.
/// </summary>
public interface IFolderRestClient
{
    /// <summary>
    /// With the fields to fill (FolderFields).
    /// </summary>
    Task<Folder> GetFolderAsync(string userId, string folderId, IEnumerable<string> fields, CancellationToken cToken);

    Task<bool> FolderExistsAsync(string userId, string folderId, CancellationToken cToken);

    Task<RegistryRight> GetFolderActiveRightAsync(string userId, string folderId, CancellationToken cToken);

    /// <summary>
    /// Throws FolderAlreadyExistsException when a sibling has the name, InvalidFolderNameException
    /// for a name the server does not take.
    /// </summary>
    Task RenameFolderAsync(string userId, string folderId, string newName, CancellationToken cToken);

    /// <summary>
    /// The subfolders go too; the documents stay in the collection.
    /// </summary>
    Task DeleteFolderAsync(string userId, string folderId, CancellationToken cToken);

    /// <summary>
    /// Deletes the folder with its documents. Without ignoreFolderChildren the call fails (409)
    /// when anything would have to remain.
    /// </summary>
    Task<EraseResponse> EraseFolderAsync(string userId, string folderId, bool ignoreFolderChildren, CancellationToken cToken);

    /// <summary>
    /// Also adds the document to the folder's collection.
    /// </summary>
    Task AddDocumentAsync(string userId, string documentId, string folderId, CancellationToken cToken);

    Task RemoveDocumentAsync(string userId, string documentId, string folderId, bool createNewVersionOfParentFolder = false, CancellationToken cancel = default);
}
