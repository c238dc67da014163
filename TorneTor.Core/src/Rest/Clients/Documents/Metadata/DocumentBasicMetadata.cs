/*
 * Layers the document metadata types that listings and searches can deserialize into. Each class
 * adds fields to the one it derives from, going from the basic fields through locks and the link
 * up to the full view with collections, folders and uploader.
 */
using TorneTor.Model.Right;
using TorneTor.Utils;

namespace TorneTor.Rest.Clients.Documents.Metadata;

public class DocumentBasicMetadata : IDocumentBasicMetadata
{
    public string Id { get; set; }

    public string Name { get; set; }

    public long Version { get; set; }

    public DateTime? VersionDate { get; set; }

    public DateTime? UploadDate { get; set; }

    public DateTime? DocumentDate { get; set; }

    public DateTime? ArchivedDate { get; set; }

    public long Size { get; set; }

    public string Owner { get; set; }

    public RightInfo[] Rights { get; set; }

    public string LogName => $"'{Obfuscator.Path(Name)}' ({Id})";
}

public class DocumentLockMetadata : DocumentBasicMetadata, IDocumentLockMetadata
{
    public List<string> Locks { get; set; }

    public string LockedBy { get; set; }
}

public class DocumentSharingMetadata : DocumentBasicMetadata, IDocumentSharingMetadata
{
    public VisibleItems Collections { get; set; }
}

/// <summary>
/// What a placeholder of the document needs.
/// </summary>
public class DocumentSyncMetadata : DocumentLockMetadata, IDocumentLinkMetadata
{
    public string Link { get; set; }
}

public class DocumentFullMetadata : DocumentSyncMetadata, IDocumentSharingMetadata, IDocumentFolderMetadata
{
    /// <summary>
    /// Declared again here because this class derives from the sync branch, not from
    /// DocumentSharingMetadata.
    /// </summary>
    public VisibleItems Collections { get; set; }

    public List<string> Folders { get; set; }

    /// <summary>
    /// User id of whoever uploaded the current version.
    /// </summary>
    public string Uploader { get; set; }
}
