/*
 * Runs the start-up sync pass over the local sync root. RunInitialSync checks that the root exists
 * and that no other activity is running, then marks the activity service as INITIAL_SYNC. Next it
 * flushes offline storage-tracker events, removes untracked registry orphans, checks
 * sync-directory integrity and crawls for registry entries whose files were deleted. Any deleted
 * entries found are recreated shallowest path first, using the document or folder revert resource
 * chosen by file type. Cancellation ends the pass quietly, other failures go to the
 * uncaught-exception handler, and once set the operational status is cleared on every exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Integrity;
using TorneTor.Resource.Integrity.InitialSync;
using TorneTor.Resource.Revert;
using TorneTor.Service.Activity;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Resource.InitialSync
{
    public class InitialSyncResource : IInitialSyncResource
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(InitialSyncResource));
        private readonly ILocalFileCrawlerResource _fileCrawlerResource;
        private readonly IUncaughtExceptionResource _uncaughtExceptionResource;
        private readonly IDocumentRevertDeleteResource _documentRevertDeleteResource;
        private readonly IIntegrityResource _integrityResource;
        private readonly IActivityService _activityService;
        private readonly IFileUtils _fileUtils;
        private readonly IFolderRevertDeleteResource _folderRevertDeleteResource;
        private readonly IStorageTrackerResource _storageTrackerResource;

        public InitialSyncResource(ILocalFileCrawlerResource fileCrawlerResource, IUncaughtExceptionResource uncaughtExceptionResource, IFolderRevertDeleteResource folderRevertDeleteResource, IDocumentRevertDeleteResource documentRevertDeleteResource, IIntegrityResource integrityResource, IActivityService activityService, IFileUtils fileUtils, IStorageTrackerResource storageTrackerResource)
        {
            _fileCrawlerResource = fileCrawlerResource;
            _uncaughtExceptionResource = uncaughtExceptionResource;
            _folderRevertDeleteResource = folderRevertDeleteResource;
            _documentRevertDeleteResource = documentRevertDeleteResource;
            _integrityResource = integrityResource;
            _activityService = activityService;
            _fileUtils = fileUtils;
            _storageTrackerResource = storageTrackerResource;
        }

        /// <summary>
        /// Both guard clauses return before ApplyOperationalStatus, so no status is set for them
        /// and no finally block is reached.
        /// </summary>
        public async Task RunInitialSync(CancellationToken cToken)
        {
            var syncDir = DataPathUtils.SyncBaseDir;
            if (!_fileUtils.DirectoryExists(syncDir))
            {
                _logger.Debug($"Sync root directory '{Obfuscator.Path(syncDir)}' does not exist. Skipping initial sync.");
                return;
            }

            if (_activityService.HasActiveOperation)
            {
                _logger.Debug($"Cannot run initial sync while another {_activityService.ActivityStatus} operation is currently active.");
                return;
            }

            _logger.Info("Running initial sync operations...");
            var initialSyncStartTimeStamp = Stopwatch.GetTimestamp();
            // Set just before the try so that the finally below always pairs it with
            // ClearOperationalStatus, even when a step throws or is cancelled.
            _activityService.ApplyOperationalStatus(ActivityStatus.INITIAL_SYNC);
            try
            {
                // The steps run strictly one after another; a throw from any of them skips the
                // remaining ones, including the revert of deleted entries.
                await ProcessInitialSync(syncDir, cToken);
                await _integrityResource.EnsureSyncDirIntegrity(cToken);
                var deletedRegistryEntries = await _fileCrawlerResource.CrawlForDeletedEntriesAsync(cToken);

                _logger.Info($"Finished initial sync operations. Took: {Stopwatch.GetElapsedTime(initialSyncStartTimeStamp).TotalMilliseconds}ms.");

                // A null or empty result means there is nothing to revert. The time logged above
                // covers only the sync steps, not this revert.
                if (deletedRegistryEntries != null && deletedRegistryEntries.Count > 0)
                {
                    _logger.Warn($"Reverting the deletion of {deletedRegistryEntries.Count} registry entries.");
                    await TryRecreateDeletedEntriesAsync(deletedRegistryEntries, cToken);
                }
            }
            catch (OperationCanceledException)
            {
                // we don't want to do anything here
            }
            catch (Exception e)
            {
                _logger.Error("Failed to run initial sync operations", e);
                // The exception is logged and then handed on with the caller's token; it is not
                // rethrown, so the returned task completes normally.
                await _uncaughtExceptionResource.HandleExceptionAsync(e, cToken);
            }
            finally
            {
                _activityService.ClearOperationalStatus();
            }
        }
        
        /// <summary>
        /// A false return from the tracker flush is only logged. Orphan removal still runs, so
        /// offline changes go undetected but the pass continues.
        /// </summary>
        private async Task ProcessInitialSync(string syncDir, CancellationToken cToken)
        {
            if (!await _storageTrackerResource.FlushTrackerEventsForDirectoryAsync(syncDir, cToken))
            {
                _logger.Warn("Failed to read offline events from storage tracker. Manual file system crawl is currently disabled. Won't detect offline changes.");
            }
            await _fileCrawlerResource.RemoveUntrackedRegistryOrphansAsync(cToken);
        }

        private async Task TryRecreateDeletedEntriesAsync(IList<RegistryEntry> deletedRegistryEntries, CancellationToken cToken)
        {
            // We need to re-create the files/directories in order of their depth in the file hierarchy to avoid unknown paths
            // Example: If we tried to recreate a/b/c.txt, before a/b/, it would fail, because the path "b" is not valid
            foreach (var entry in deletedRegistryEntries.OrderBy(o => o.FilePath.Length))
            {
                // Entries are awaited one at a time, so a parent folder exists before a longer
                // path under it is recreated. A failing entry is logged inside TryRecreateEntry,
                // and the loop moves on.
                await TryRecreateEntry(entry, cToken);
            }
        }

        /// <summary>
        /// Documents go to the document revert resource and directory representations go to the
        /// folder one; an entry matching neither is skipped. Any exception, cancellation included,
        /// is logged as a warning and not rethrown.
        /// </summary>
        private async Task TryRecreateEntry(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                if (entry.FileType.IsDocument())
                {
                    await _documentRevertDeleteResource.RecreateEntryAsync(entry, cToken);
                    return;
                }
                if (entry.FileType.IsDirectoryRepresentation())
                {
                    await _folderRevertDeleteResource.RecreateFolderEntryAsync(entry, cToken);
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to recreate entry " + entry.LogName, e);
            }
        }
    }
}
