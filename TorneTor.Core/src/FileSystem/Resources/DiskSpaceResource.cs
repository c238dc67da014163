/*
 * Guards writes against running out of disk space with two checks run in order: a free-space check
 * on the target volume that keeps a configured minimum reserve, then a quota check that caps the
 * total space used as reported by the registry database. Both read their limits from settings on
 * every call, so changed settings apply at once. The free-space check runs synchronously, and the
 * quota check runs asynchronously through the database executor.
 */
using System.Threading;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Settings;
using TorneTor.Utils;

namespace TorneTor.FileSystem.Resources
{
    public class DiskSpaceResource(IFileUtils fileUtils,
        ISettingsResource settingsResource,
        IDbExecutor dbExecutor) : IDiskSpaceResource
    {
        private readonly IFileUtils _fileUtils = fileUtils;
        private readonly ISettingsResource _settingsResource = settingsResource;
        private readonly IDbExecutor _dbExecutor = dbExecutor;

        /// <summary>
        /// Argument validation and the free-space check throw straight to the caller, not through
        /// the returned Task; only a quota failure surfaces when the Task is awaited. A size of
        /// zero or less returns a completed Task with no checks.
        /// </summary>
        public Task ThrowIfOutOfDiskSpaceAsync(string path, long requiredBytes, CancellationToken cToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path, nameof(path));
            if (requiredBytes <= 0)
            {
                return Task.CompletedTask;
            }

            path = DataPathUtils.EnsureIsAbsolutePath(path);
            ThrowInsufficientDiskSpaceIfNeeded(path, requiredBytes);
            return ThrowDiskQuotaExceededIfNeededAsync(path, requiredBytes, cToken);
        }

        private void ThrowInsufficientDiskSpaceIfNeeded(string path, long requiredBytes)
        {
            long freeDiskSpaceAtPath = _fileUtils.FreeDiskSpaceAtPath(path);
            // A value of -1 from FreeDiskSpaceAtPath is treated as unknown, and no exception is
            // raised.
            if (freeDiskSpaceAtPath == -1)
            {
                return;
            }

            // Example: 10 GB free, 3 GB required and an 8 GB reserve leave 7 GB, which is below
            // the reserve, so the exception follows.
            if (freeDiskSpaceAtPath - requiredBytes >= _settingsResource.MinimalSpaceLeftOnDeviceThresholdInB)
            {
                return;
            }

            throw new InsufficientDiskSpaceException(
                Path.GetPathRoot(path),
                requiredBytes,
                freeDiskSpaceAtPath,
                _settingsResource.MinimalSpaceLeftOnDeviceThresholdInB);
        }

        private async Task ThrowDiskQuotaExceededIfNeededAsync(string path, long requiredBytes, CancellationToken cToken)
        {
            // A maximum of zero or less turns the quota off.
            if (_settingsResource.MaxSpaceOccupiedOnDeviceInB <= 0)
            {
                return;
            }

            string? syncDriveLetter = Path.GetPathRoot(DataPathUtils.SyncBaseDir);
            string? driveLetter = Path.GetPathRoot(path);
            // The quota only covers the volume that holds SyncBaseDir; writes to any other root
            // skip it.
            if (syncDriveLetter != driveLetter)
            {
                return;
            }

            long usedSpace = await _dbExecutor.InvokeAsync(
                (IRegistryPersistence p, CancellationToken token) => p.TotalDiskSpaceUsedAsync(token),
                cToken);

            // Example: 90 MB used plus 20 MB required exceeds a 100 MB maximum and throws; a total
            // of exactly 100 MB passes.
            if (usedSpace + requiredBytes <= _settingsResource.MaxSpaceOccupiedOnDeviceInB)
            {
                return;
            }

            throw new DiskSpaceQuotaExceededException(
                requiredBytes,
                usedSpace,
                _settingsResource.MaxSpaceOccupiedOnDeviceInB);
        }
    }
}
