namespace TorneTor.Rest.Clients.Documents.Metadata;

public interface IDocumentFolderMetadata
{
    /// <summary>
    /// Ids of the folders holding the document that the acting user may see.
    /// </summary>
    List<string> Folders { get; }
}
