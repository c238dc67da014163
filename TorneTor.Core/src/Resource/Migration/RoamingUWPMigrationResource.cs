/*
 * When the app runs as UWP and no user-defined database directory is set, this copies the legacy
 * database file set from the roaming data folder into the packaged roaming folder, then deletes
 * the old folder. Each check that finds nothing to migrate returns quietly. Copying happens before
 * deletion, so a failed delete leaves the source files in place. Failures call
 * DataPathUtils.UseLegacyDbFilePath, which keeps the old location in use instead of the packaged
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TorneTor.FileSystem.Util;
using TorneTor.Resource.Settings;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.Migration;

public class RoamingUWPMigrationResource
{
    private readonly IFileUtils _fileUtils;
    private readonly IConstantsResource _constantsResource;
    private readonly ILog _logger = LogManager.GetLogger(typeof(RoamingUWPMigrationResource));

    public RoamingUWPMigrationResource(IFileUtils fileUtils, IConstantsResource constantsResource)
    {
        _fileUtils = fileUtils;
        _constantsResource = constantsResource;
    }

    public void Migrate()
    {
        // Outside UWP the packaged folder is not used, so nothing is moved.
        if (!_constantsResource.IsRunningUwp)
        {
            return;
        }
        
        try
        {
            var userDefinedDbPath = AppEnvironmentUtils.GetDbDir();
            // A user-defined database directory takes priority, so the roaming files are left
            // alone.
            if (!string.IsNullOrWhiteSpace(userDefinedDbPath))
            {
                return;
            }

            if (!_fileUtils.DirectoryExists(_constantsResource.RoamingDataPath))
            {
                return;
            }

            var legacyDb = Path.Combine(_constantsResource.RoamingDataPath, _constantsResource.DbFileName);
            // Migration starts only when the main database file exists; sidecar files on their own
            // are ignored.
            if (!_fileUtils.FileExists(legacyDb))
            {
                return;
            }
            
            // The pattern is the file name without its extension plus ".sqlite*", so a name like
            // "x.sqlite" gives "x.sqlite*". That pattern matches x.sqlite, x.sqlite-wal and
            // x.sqlite-shm. If the main file has a different extension, nothing may match, which
            // the empty check below handles.
            var legacyDbFilesWithWalAndShm = _fileUtils.GetFiles(_constantsResource.RoamingDataPath,
                $"{Path.GetFileNameWithoutExtension(_constantsResource.DbFileName)}.sqlite*");
            if (legacyDbFilesWithWalAndShm.Length == 0)
            {
                return;
            }

            if (!_fileUtils.DirectoryExists(_constantsResource.PackagedRoamingDataPath))
            {
                _fileUtils.CreateDirectory(_constantsResource.PackagedRoamingDataPath);
            }
            
            // Each target keeps its source file name, so the set stays together under the same
            // names in the new folder.
            var migratedDbPaths = legacyDbFilesWithWalAndShm.ToDictionary(o => o,
                o => Path.Combine(_constantsResource.PackagedRoamingDataPath, Path.GetFileName(o)));
            foreach (var (sourcePath, targetPath) in migratedDbPaths)
            {
                _fileUtils.CopyFileAndReplace(sourcePath, targetPath);
                _logger.Debug($"Migrated \"{Obfuscator.Path(sourcePath)}\" to \"{Obfuscator.Path(targetPath)}\"");
            }

            try
            {
                // The whole legacy folder is deleted recursively, not just the database files, so
                // the checks above stop the migration on later starts.
                _fileUtils!.DeleteDirectory(_constantsResource.RoamingDataPath, true, CancellationToken.None);
            }
            catch (Exception e)
            {
                _logger!.Warn("Failed to delete legacy roaming data folder after migration", e);
                // An intact legacy set is migrated again on the next start, so it stays in use until then.
                if (legacyDbFilesWithWalAndShm.All(_fileUtils.FileExists))
                {
                    DataPathUtils.UseLegacyDbFilePath();
                }
            }
        }
        catch (Exception e)
        {
            _logger!.Warn("Failed to migrate database files to UWP compatible roaming location", e);
            // A failure before the copies complete keeps the app on the old database path, so a partial copy in the
            // packaged folder is not used.
            DataPathUtils.UseLegacyDbFilePath();
        }
    }
}
