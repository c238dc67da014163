using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service.FileSystem.Utils;

internal class FileLocationUtils : IFileLocationUtils
{
    private readonly IDbExecutor _dbExecutor;
    private readonly ILog _logger = LogManager.GetLogger(typeof(FileLocationUtils));

    public FileLocationUtils(IDbExecutor dbExecutor)
    {
        _dbExecutor = dbExecutor;
    }

    /// <summary>
    /// Returns true, warns and notifies the user when the path is at the sync root, is a file
    /// directly in a first-level folder, or lies outside every tenant.
    /// </summary>
    public async Task<bool> IsInvalidLocationAsync(string filePath, CancellationToken cToken)
    {
        var relativeClientPath = DataPathUtils.GetInternalRelativePath(filePath);
        // Remove leading backslash.
        relativeClientPath = relativeClientPath.TrimStart('\\');
        if (string.IsNullOrWhiteSpace(relativeClientPath))
        {
            // The client root is selected.
            // Files cannot be uploaded to the client root, only to tenants.
            _logger.Warn($"Will ignore file or folder at '{Obfuscator.Path(filePath)}' as files or directories cannot be created at the sync root.");
            Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.NotificationCreatedDocumentOrFolderAtSyncRoot, Path.GetFileName(filePath)), filePath));
            return true;
        }
        // Get all sub directories that have been selected.
        var subDirectories = Path.GetDirectoryName(relativeClientPath).Split(Path.DirectorySeparatorChar);
        // This check only applies when GetDirectoryName returns empty for the relative path.
        if (subDirectories.Length == 0)
        {
            // The client root is selected.
            // Files cannot be uploaded to the client root, only to tenants.
            _logger.Warn($"Will ignore file or folder at '{Obfuscator.Path(filePath)}' as files or directories cannot be created at the sync root.");
            Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.NotificationCreatedDocumentOrFolderAtSyncRoot, Path.GetFileName(filePath)), filePath));
            return true;
        }
        // Check that we are at least one level from the root.
        if (subDirectories.Length == 1)
        {
            // A directory one level below the root may pass, but a file there is refused.
            if (Path.Exists(filePath))
            {
                var attributes = File.GetAttributes(filePath);
                if (!attributes.HasFlag(FileAttributes.Directory))
                {
                    // Files cannot be uploaded to the transport folder, only to tenants.
                    _logger.Warn($"Will ignore file at '{Obfuscator.Path(filePath)}' as files can only be created inside of collections or top-level folders.");
                    Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.NotificationCreatedDocumentAtInvalidLocation, Path.GetFileName(filePath)), filePath));
                    return true;
                }
            }
        }
        // Now, check if any registered tenant is the uppermost level folder
        if (!await IsInTenantDirectoryAsync(filePath, cToken))
        {
            _logger.Warn($"Will ignore file or folder at '{Obfuscator.Path(filePath)}' as files or directories can only be created inside tenants.");
            Notifications.ShowToast?.Invoke(ToastSettings.PathError(string.Format(Messages.NotificationCreatedDocumentOrFolderAtSyncRoot, Path.GetFileName(filePath)), filePath));
            return true;
        }
        return false;
    }

    /// <summary>
    /// This is true when the relative path starts with the stored path of any tenant, ignoring
    /// case. With no tenants it is always false.
    /// </summary>
    private async Task<bool> IsInTenantDirectoryAsync(string fullPath, CancellationToken cToken)
    {
        // Check if any registered tenant is the uppermost level folder
        var tenants = await _dbExecutor
            .InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>(
                (persistence, token) => persistence.LoadTenantsAsync(token), cToken);

        // If there is no tenant registered, do not process the file at all
        if (!tenants.Any())
        {
            _logger.Warn($"No tenants available. Will ignore file or folder creation.");
            return false;
        }

        // Otherwise, regardless of how many tenants are available, validate, that the new file or folder is located
        // in a tenant subtree, not in the root or any transport folder
        var relativePath = DataPathUtils.GetInternalRelativePath(fullPath);
        return tenants.Select(t => t.FilePath).Any(o =>
            relativePath.Equals(o, StringComparison.OrdinalIgnoreCase)
            || relativePath.StartsWith(o.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
}
