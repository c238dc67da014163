namespace TorneTor.Rest.Clients.Documents.Metadata;

public interface IDocumentSharingMetadata
{
    /// <summary>
    /// The collections of the document that the acting user may see.
    /// </summary>
    VisibleItems Collections { get; }
}
