namespace TorneTor.Rest.Clients.Documents.Metadata;

public interface IDocumentLinkMetadata
{
    /// <summary>
    /// Id of the document's public link; null without one.
    /// </summary>
    string Link { get; }
}
