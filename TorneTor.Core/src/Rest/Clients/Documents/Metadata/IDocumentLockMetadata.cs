namespace TorneTor.Rest.Clients.Documents.Metadata;

public interface IDocumentLockMetadata
{
    /// <summary>
    /// ["create-new-version"] while the document is locked.
    /// </summary>
    List<string> Locks { get; }

    /// <summary>
    /// User id of the lock holder.
    /// </summary>
    string LockedBy { get; }
}
