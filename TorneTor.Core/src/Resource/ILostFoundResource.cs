/*
 * Declares moving documents, changed directory children and files into a Lost+Found folder, either
 * through a registry store or directly by path and tenant name.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using log4net;

namespace TorneTor.Resource;

public interface ILostFoundResource
{
    Task MoveDocumentToLostFoundAsync(IRegistryPersistence registryPersistence, RegistryEntry registry,
        CancellationToken cToken);

    Task MoveChangedDirectoryChildrenToLostFoundAsync(IRegistryPersistence registryPersistence, string filePath,
        CancellationToken cToken);

    /// <summary>
    /// Returns a bool for a single entry and takes no registry store.
    /// </summary>
    Task<bool> IsApplicableForLostFoundAsync(RegistryEntry entry, CancellationToken cToken);

    Task MoveFileToLostFoundFolderAsync(IRegistryPersistence registryPersistence, string sourcePath, CancellationToken cToken);
    /// <summary>
    /// Returns the folder path as a string for a tenant name.
    /// </summary>
    Task<string> GetOrCreateLostFoundFolderAsync(string tenantName, CancellationToken cToken);
    /// <summary>
    /// Overload that takes a tenant name instead of a registry store.
    /// </summary>
    Task MoveFileToLostFoundFolderAsync(string sourcePath, string tenantName, CancellationToken cToken);
}
