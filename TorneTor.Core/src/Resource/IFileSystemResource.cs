/*
 * Declares file system operations on registry entries: deleting, moving, renaming, merging folders
 * and updating document metadata. Several pairs differ only in whether an IRegistryPersistence is
 * passed explicitly. All members return a Task and take a CancellationToken last.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents.Metadata;

namespace TorneTor.Resource;

public interface IFileSystemResource
{
    Task DeleteEntryAsync(IRegistryPersistence persistence, RegistryEntry entry, CancellationToken cToken);

    Task MoveEntryAsync(IRegistryPersistence persistence, RegistryEntry entry, RegistryEntry newParent,
        CancellationToken cToken);

    /// <summary>
    /// Moves by a target entry id string, while MoveEntryAsync takes the new parent entry itself.
    /// </summary>
    Task MoveFileAsync(IRegistryPersistence registryPersistence, RegistryEntry fileEntry, string targetEntryId,
        CancellationToken cToken);

    Task MoveFileAsync(RegistryEntry fileEntry, string targetEntryId, CancellationToken cToken);
    Task DeleteFileAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, CancellationToken cToken);
    Task DeleteFileAsync(RegistryEntry registryEntry, CancellationToken cToken);
    Task DeleteFolderAsync(RegistryEntry registryEntry, CancellationToken cToken);
    Task DeleteFolderAsync(IRegistryPersistence persistence, RegistryEntry registryEntry, CancellationToken cToken);

    /// <summary>
    /// Takes document metadata and the file's entry, with no registry store argument.
    /// </summary>
    Task UpdateMetadataAsync(IDocumentBasicMetadata documentMetadata, RegistryEntry fileRegistry,
        CancellationToken cToken);

    /// <summary>
    /// Lacks the Async suffix but returns a Task, so callers must await it.
    /// </summary>
    Task RenameOrMergeFolder(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, string newName,
        CancellationToken cToken);

    /// <summary>
    /// Takes both a new parent id and a new name, so one call carries both.
    /// </summary>
    Task MoveFolderAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, string newParentId,
        string newName, CancellationToken cToken);
    Task MergeFolderAsync(IRegistryPersistence registryPersistence, RegistryEntry registryEntry, RegistryEntry targetRegistry, CancellationToken cToken);
    /// <summary>
    /// Takes an Action&lt;RegistryEntry&gt; callback in place of a registry store; the callback
    /// returns nothing.
    /// </summary>
    Task RenameEntryAsync(Action<RegistryEntry> onAfterRegistryRenamed, RegistryEntry fileRegistry, string newName, CancellationToken cToken);
}
