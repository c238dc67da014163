/*
 * Finds sync folders carrying the obsolete '.deleted' suffix under the sync base directory, then
 * either queues them with the local cleanup service or deletes them directly. Both public paths go
 * through SearchObsoleteFolders, which lists candidates with a wildcard and keeps only names that
 * FileNameUtils.IsObsoletePath accepts. Failures and cancellation are logged and swallowed, so
 * callers never see an exception. A directory that cannot be deleted directly is queued instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using TorneTor.Service.Cleanup;
using TorneTor.FileSystem.Util;
using TorneTor.Utils;

using log4net;

namespace TorneTor.Resource.Cleanup;

public class LocalCleanupResource : ILocalCleanupResource
{
    private readonly ILocalCleanupService _cleanupService;
    private readonly IFileUtils _fileUtils;
    private readonly ILog _logger = LogManager.GetLogger(typeof(LocalCleanupResource));

    public LocalCleanupResource(ILocalCleanupService cleanupService, IFileUtils fileUtils)
    {
        _cleanupService = cleanupService;
        _fileUtils = fileUtils;
    }

    public void EnqueueObsoleteFoldersForDeletion(bool tenantLevelOnly, CancellationToken cToken)
    {
        try
        {
            // The full list is built before anything is queued, and cancellation is checked only
            // between entries, not during the directory scan.
            var obsoleteFoldersToCleanup = SearchObsoleteFolders(tenantLevelOnly);

            foreach (var entry in obsoleteFoldersToCleanup)
            {
                cToken.ThrowIfCancellationRequested();
                _cleanupService.EnqueueCleanup(entry);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Debug("Searching for obsolete directories was canceled");
        }
        catch (Exception e)
        {
            _logger.Debug("Failed to search for obsolete directories", e);
        }
    }

    /// <summary>
    /// This is fire-and-forget: the task is discarded, and if cToken is already cancelled the
    /// delegate never runs.
    /// </summary>
    public void EnqueueObsoleteFoldersForDeletionInBackground(bool tenantLevelOnly, CancellationToken cToken) => Task.Factory.StartNew(() =>
    {
        EnqueueObsoleteFoldersForDeletion(tenantLevelOnly, cToken);
    }, cToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    public void CleanupObsoleteTenantDirectories(CancellationToken cToken)
    {
        try
        {
            // Only direct children of the sync base directory are considered here.
            var obsoleteFoldersToCleanup = SearchObsoleteFolders(tenantLevelOnly: true);

            foreach (var entry in obsoleteFoldersToCleanup)
            {
                cToken.ThrowIfCancellationRequested();
                DeleteFolderOrEnqueueOnFailure(entry, cToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Debug("Deleting obsolete tenant directories was canceled");
        }
        catch (Exception e)
        {
            _logger.Debug("Failed to delete obsolete tenant directories", e);
        }
    }

    private void DeleteFolderOrEnqueueOnFailure(string path, CancellationToken cToken)
    {
        try
        {
            _logger.Debug("Deleting obsolete tenant directory @ \"" + Obfuscator.Path(path) + "\".");
            _fileUtils.AutoDeleteDirectory(path, cToken);
        }
        catch (OperationCanceledException)
        {
            // The exception is rethrown so the loop in CleanupObsoleteTenantDirectories stops,
            // instead of queueing a folder whose deletion was only cancelled.
            throw;
        }
        catch (Exception e) // on failure, enqueue for background cleanup to catch a possibly active file lock
        {
            _logger.Warn("Failed to delete folder \"" + Obfuscator.Path(path) + "\". Will fall back to background deletion.", e);
            _cleanupService.EnqueueCleanup(path);
        }
    }

    private string[] SearchObsoleteFolders(bool tenantLevelOnly)
    {
        if (!_fileUtils.DirectoryExists(DataPathUtils.SyncBaseDir))
        {
            _logger.Debug("Skipping obsolete folder search. Sync base directory does not exist.");
            return Array.Empty<string>();
        }

        // The "*.deleted" wildcard is a cheap prefilter. AttributesToSkip set to None includes
        // hidden and system folders that the default options would skip, and inaccessible folders
        // are passed over rather than failing the scan.
        var deletedFolders = _fileUtils.GetDirectories(
            DataPathUtils.SyncBaseDir,
            "*.deleted",
            new EnumerationOptions()
            {
                ReturnSpecialDirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None,
                RecurseSubdirectories = !tenantLevelOnly
            });

        var result = new List<string>();

        foreach (var path in deletedFolders)
        {
            // This rejects names like "Backup.deleted" that lack the '.$' plus eight-hex-digit
            // marker.
            if (FileNameUtils.IsObsoletePath(path))
            {
                result.Add(path);
            }
        }

        return result.ToArray();
    }
}
