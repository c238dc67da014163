namespace TorneTor.Rest.Clients.Collections;

/// <summary>
/// True when the document could not be added or removed (locked by another user or protected).
/// </summary>
public class CollectionDocumentResponse
{
    public bool HasFailedDocuments { get; set; }
}

/// <summary>
/// What had to remain after erasing a collection or folder: documents locked by others, protected
/// or below the manager right, and the folders holding them.
/// </summary>
public class EraseResponse
{
    public List<string> DocumentsRemainedInCollection { get; set; }

    public List<string> FoldersRemainedCollection { get; set; }
}
