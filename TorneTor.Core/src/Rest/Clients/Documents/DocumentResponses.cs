using TorneTor.Model.Registry;

namespace TorneTor.Rest.Clients.Documents;

/// <summary>
/// Answer to an upload of a new document. The document is made even when it could not be added to
/// the folder; that folder is then listed in UploadActions.AddToFolder.Failed.
/// </summary>
public class UploadDocumentResponse
{
    public string Id { get; set; }

    public bool HasFailedFolders { get; set; }

    public UploadDocumentActions UploadActions { get; set; }
}

public class UploadDocumentActions
{
    public UploadActionResult AddToFolder { get; set; }
}

public class UploadActionResult
{
    /// <summary>
    /// Ids of the folders the action failed for.
    /// </summary>
    public List<string> Failed { get; set; }
}

public class NewVersionUploadResponse
{
    public long Version { get; set; }
}

/// <summary>
/// A rename makes a new version.
/// </summary>
public class RenameDocumentResponse
{
    public long Version { get; set; }
}

/// <summary>
/// Documents that were not deleted (locked by another user or protected).
/// </summary>
public class DeleteDocumentResponse
{
    public List<string> FailedDocuments { get; set; }
}

/// <summary>
/// The acting user's right on a document.
/// </summary>
public class DocumentActiveRight
{
    public RegistryRight Right { get; set; }
}
