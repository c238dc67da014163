using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource;

/// <summary>
/// Keeps local changes that can no longer be synced: the files are moved to the tenant's folder
/// below the lost-and-found directory beside the tenants (a taken name gets a unique suffix).
/// </summary>
public class LostFoundResource : ILostFoundResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(LostFoundResource));

    private readonly IFileUtils _fileUtils;
    private readonly IRegistryEntryResource _registryEntryResource;
    private readonly IRegistryPersistenceResource _registryPersistenceResource;

    public LostFoundResource(IFileUtils fileUtils, IRegistryEntryResource registryEntryResource, IRegistryPersistenceResource registryPersistenceResource)
    {
        _fileUtils = fileUtils;
        _registryEntryResource = registryEntryResource;
        _registryPersistenceResource = registryPersistenceResource;
    }

    public async Task MoveDocumentToLostFoundAsync(IRegistryPersistence registryPersistence, RegistryEntry registry, CancellationToken cToken)
    {
        await this.MoveFileToLostFoundFolderAsync(registryPersistence, registry.GetFullPath(), cToken);
        await _registryPersistenceResource.DeleteEntryAsync(registryPersistence, registry, cToken);
    }

    /// <summary>
    /// The documents below the path with local changes are moved; their entries are left to the
    /// caller.
    /// </summary>
    public async Task MoveChangedDirectoryChildrenToLostFoundAsync(IRegistryPersistence registryPersistence, string filePath, CancellationToken cToken)
    {
        var children = await registryPersistence.GetAllChildEntriesAsync(filePath, cToken);
        foreach (var child in children)
        {
            if (await this.IsApplicableForLostFoundAsync(child, cToken))
            {
                await this.MoveFileToLostFoundFolderAsync(registryPersistence, child.GetFullPath(), cToken);
            }
        }
    }

    /// <summary>
    /// A document that is on disk and has changes not yet uploaded.
    /// </summary>
    public async Task<bool> IsApplicableForLostFoundAsync(RegistryEntry entry, CancellationToken cToken)
    {
        return entry.FileType == RegistryType.Document
               && _fileUtils.Exists(entry)
               && await _registryEntryResource.IsLocalChangeAsync(entry, cToken);
    }

    /// <summary>
    /// The tenant is the first folder of the path below the sync root.
    /// </summary>
    public Task MoveFileToLostFoundFolderAsync(IRegistryPersistence registryPersistence, string sourcePath, CancellationToken cToken)
    {
        var tenantName = sourcePath.EnsureIsInternalRelativePath()
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .First();
        return this.MoveFileToLostFoundFolderAsync(sourcePath, tenantName, cToken);
    }

    public Task<string> GetOrCreateLostFoundFolderAsync(string tenantName, CancellationToken cToken)
    {
        var lostFoundPath = DataPathUtils.GetLostAndFoundDirectoryPath(tenantName);
        if (!_fileUtils.DirectoryExists(lostFoundPath))
        {
            _fileUtils.CreateDirectory(lostFoundPath);
        }

        return Task.FromResult(lostFoundPath);
    }

    public async Task MoveFileToLostFoundFolderAsync(string sourcePath, string tenantName, CancellationToken cToken)
    {
        var lostFoundPath = await this.GetOrCreateLostFoundFolderAsync(tenantName, cToken);
        var targetPath = Path.Combine(lostFoundPath, Path.GetFileName(sourcePath));
        if (_fileUtils.PathExists(targetPath))
        {
            targetPath = NameResolverUtils.GetUniquifiedPath(targetPath, Guid.NewGuid().ToString("N"));
        }

        _logger.Info($"Moving '{Obfuscator.Path(sourcePath)}' to lost and found '{Obfuscator.Path(targetPath)}'.");
        _fileUtils.MoveFile(sourcePath, targetPath);
    }
}
