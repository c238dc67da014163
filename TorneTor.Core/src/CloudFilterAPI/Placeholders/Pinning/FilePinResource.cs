/*
 * Brings a file placeholder's pin state in line with its parent directory. When the parent is
 * pinned, the file gets an inherited pin if it has none, is hydrated if needed, and its registry
 * entry gains the Pinned flag. Missing or locked files are logged and skipped. During hydration
 * the entry id is registered in the info store as implicitly pinning. A failed hydration unpins
 * the file without dehydrating and leaves the registry unchanged.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Utils;

namespace TorneTor.CloudFilterAPI.Placeholders.Pinning
{
    public sealed class FilePinResource : IFilePinResource
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(FilePinResource));

        private readonly IDbExecutor _dbExecutor;
        private readonly IPlaceholderUtils _placeholderUtils;
        private readonly IFileSystemLockResource _fileLockResource;
        private readonly IFileUtils _fileUtils;
        private readonly IPlaceholderInfoStoreResource _placeholderInfoStore;

        public FilePinResource(IDbExecutor dbExecutor, IPlaceholderUtils placeholderUtils,
            IFileSystemLockResource fileLockResource, IFileUtils fileUtils,
            IPlaceholderInfoStoreResource placeholderInfoStore)
        {
            _dbExecutor = dbExecutor;
            _placeholderUtils = placeholderUtils;
            _fileLockResource = fileLockResource;
            _fileUtils = fileUtils;
            _placeholderInfoStore = placeholderInfoStore;
        }

        /// <summary>
        /// The parent is found from the file's absolute path, and the parent placeholder's current
        /// pin state decides whether CheckPin does anything.
        /// </summary>
        public Task CheckParentPinnedAndPinAsync(RegistryEntry registryEntry, CancellationToken cToken)
        {
            string? parentPath =
                Path.GetDirectoryName(DataPathUtils.GetFullPath(registryEntry.FilePath));
            IPlaceholder parentPlaceholder = _placeholderUtils.FromPath(parentPath);

            return CheckPin(registryEntry, parentPlaceholder.IsPinned, cToken);
        }

        public async Task CheckPin(RegistryEntry registryEntry, bool isParentPinned, CancellationToken cToken)
        {
            if (!isParentPinned)
                return;

            if (!_fileUtils.Exists(registryEntry))
            {
                _logger.Warn($"Placeholder {registryEntry.LogName} no longer exists. Not checking pin state.");
                return;
            }

            string? fullPath = DataPathUtils.GetFullPath(registryEntry.FilePath);
            if (_fileLockResource.IsLockedForAttributeRead(fullPath))
            {
                _logger.Warn($"Placeholder {registryEntry.LogName} is locked, cannot pin the placeholder.");
                return;
            }

            IPlaceholder placeholder = _placeholderUtils.FromPath(fullPath);
            // A file that already has a direct or inherited pin is left as it is. If only the
            // inherited flag is set, CheckHydration sees IsPinned false and no registry update
            // follows. Refresh reloads the state after pinning so the check below sees the new
            // pin.
            if (!placeholder.IsPinned && !placeholder.IsPinnedInherit)
            {
                _logger.Debug(
                    $"Placeholders {registryEntry.LogName} parent is pinned, but placeholder itself is not. Will pin the placeholder.");
                _placeholderUtils.PinPlaceholderInherited(placeholder);
                placeholder.Refresh();
            }

            // The Pinned flag is added only when the placeholder is pinned and either already
            // hydrated or hydrated successfully just now.
            if (!CheckHydration(placeholder, registryEntry))
                return;

            await _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) =>
                    p.UpdateStatusByIdAsync(registryEntry.Id,
                        RegistryStatus.NONE, RegistryStatus.Pinned,
                        token),
                cToken);
        }

        /// <summary>
        /// Returns false when the placeholder is not pinned or hydration throws. Returns true when
        /// it is already hydrated or hydration completes.
        /// </summary>
        private bool CheckHydration(IPlaceholder placeholder, RegistryEntry registryEntry)
        {
            if (!placeholder.IsPinned)
                return false;

            if (placeholder.IsHydrated)
                return true;

            _logger.Debug($"Placeholder {registryEntry.LogName} is pinned and not hydrated.");
            // The id stays registered only while hydration runs; the finally block removes it
            // whether hydration succeeds or fails.
            _placeholderInfoStore.AddImplicitlyPinning(registryEntry.Id);
            try
            {
                _placeholderUtils.HydratePlaceholder(placeholder);
                return true;
            }
            catch (Exception e)
            {
                // Removes the pin without dehydrating, so data already present stays on disk. The
                // exception is logged and not rethrown, and the method returns false.
                _placeholderUtils.UnpinNoDehydratePlaceholder(placeholder);
                _logger.Warn($"Could not hydrate placeholder {registryEntry.LogName}.", e);
            }
            finally
            {
                _placeholderInfoStore.RemoveImplicitlyPinning(registryEntry.Id);
            }

            return false;
        }
    }
}
