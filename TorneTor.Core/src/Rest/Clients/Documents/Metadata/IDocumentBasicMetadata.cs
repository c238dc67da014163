using TorneTor.Model;
using TorneTor.Model.Right;

namespace TorneTor.Rest.Clients.Documents.Metadata;

/// <summary>
/// What every view of a document carries.
/// </summary>
public interface IDocumentBasicMetadata : IRemoteLocationData
{
    long Version { get; }

    DateTime? VersionDate { get; }

    DateTime? UploadDate { get; }

    DateTime? DocumentDate { get; }

    /// <summary>
    /// Set when one of the document's collections is archived.
    /// </summary>
    DateTime? ArchivedDate { get; }

    long Size { get; }

    /// <summary>
    /// User id of the owner.
    /// </summary>
    string Owner { get; }

    RightInfo[] Rights { get; }
}
