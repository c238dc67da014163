/*
 * Removes the local data of one or more tenants, keeping any files that were never synced to the
 * server. DeleteTenantDirectoriesAsync wraps each registry entry in a TenantDeletion, which
 * records the existing tenant and user data directories and the obsolete paths they will be
 * renamed to. It then scans each tenant folder for unsynced files and may ask the user to confirm.
 * Next it renames every recorded directory in one atomic call, moves the unsynced files out of the
 * renamed tenant folder into lost and found, and finally runs the cleanup of obsolete tenant
 * directories. The scan must come before the rename, because the scan records original paths that
 * TenantDeletion later maps onto the renamed folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Utils;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Cleanup;
using TorneTor.Utils.Dialog;
using log4net;
using Vanara.Extensions;

namespace TorneTor.Resource.Tenants;

public class TenantDeletionResource : ITenantDeletionResource
{
    private readonly ILocalCleanupResource _localCleanupResource;
    private readonly IFileUtils _fileUtils;
    private readonly IPlaceholderUtils _placeholderUtils;
    private readonly IPlaceholderResource _placeholderResource;
    private readonly ILostFoundResource _lostFoundResource;
    private readonly ILog _logger = LogManager.GetLogger(typeof(TenantDeletionResource));

    public TenantDeletionResource(ILocalCleanupResource localCleanupResource, IFileUtils fileUtils,
        IPlaceholderUtils placeholderUtils, IPlaceholderResource placeholderResource, ILostFoundResource lostFoundResource)
    {
        _localCleanupResource = localCleanupResource;
        _fileUtils = fileUtils;
        _placeholderUtils = placeholderUtils;
        _placeholderResource = placeholderResource;
        _lostFoundResource = lostFoundResource;
    }

    /// <summary>
    /// Returns false and leaves every directory in place if the user declines or the rename step
    /// fails. The token is honoured only during the scan and the rename. Once the directories have
    /// been renamed, CancellationToken.None is passed, so moving files and cleanup always run to
    /// completion.
    /// </summary>
    public async Task<bool> DeleteTenantDirectoriesAsync(IEnumerable<RegistryEntry> tenantEntries, ProgressBeacon? progressBeacon, bool silent, CancellationToken cToken)
    {
        // ToArray creates each TenantDeletion exactly once. Its rename map is computed in the
        // constructor, and the same instances collect the scan results used later. A lazy Select
        // would build fresh objects on every enumeration and lose the unsynced lists.
        var deletionRequest = tenantEntries.Select(o => new TenantDeletion(o)).ToArray();

        progressBeacon?.Indeterminate(Messages.LogoutProgressMessageScanningUnsynced, true);
        await GetTenantsUnSyncedChanges(deletionRequest, cToken);

        if(!silent)
        {
            // Check for Unsynced Changes
            if(deletionRequest.Any(o => o.HasUnSyncedChanges))
            {
                var dialogResult = Notifications.ShowQuestionWindow?.Invoke(
                    Messages.LogoutQuestionOrphanedTitle,
                    Messages.LogoutQuestionOrphanedMessage,
                    string.Format(Messages.LogoutQuestionOrphanedDescription, "Lost+Found"), true,
                    Messages.LogoutQuestionOrphanedStateChangeLabel);

                // A null result, whether from no registered dialog handler or a null answer,
                // counts as consent. Only an explicit UserConfirmed of false aborts the logout.
                if(!(dialogResult?.UserConfirmed ?? true))
                {
                    return false;
                }
            }
        }

        progressBeacon?.Indeterminate(Messages.LogoutProgressMessageCheckingLocks, true);

        // We are going to atomically rename all user directories, in case one of them is in use
        // This way user data won't be deleted partially
        if(!await PrepareAllUserDirectoriesDeletion(deletionRequest, cToken))
        {
            if(!silent)
            {
                Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.WARNING,
                    Messages.LogoutNotificationErrorFilesInUseTitle,
                    Messages.LogoutNotificationErrorFilesInUseMessage);
            }
            return false;
        }

        progressBeacon?.Indeterminate(Messages.LogoutProgressMessageDeletingDirectories, false);
        // Count() enumerates the caller's sequence again, separately from the array built above.
        _logger.Debug($"Deleting {tenantEntries.Count()} tenant directories.");

        // move files to lost and found
        await MoveChangedFilesToLostAndFoundAsync(deletionRequest, CancellationToken.None);

        // By this point, all user data directories carry obsolete names, so this cleanup picks
        // them up along with any leftovers.
        _localCleanupResource.CleanupObsoleteTenantDirectories(CancellationToken.None);

        return true;
    }

    /// <summary>
    /// Mutates the TenantDeletion instances in place. A cancellation throws
    /// OperationCanceledException, which propagates out of DeleteTenantDirectoriesAsync before
    /// anything has been renamed.
    /// </summary>
    private async Task GetTenantsUnSyncedChanges(IEnumerable<TenantDeletion> deletionRequest, CancellationToken cToken)
    {
        foreach (var deletion in deletionRequest)
        {
            cToken.ThrowIfCancellationRequested();

            var fullPath = DataPathUtils.GetFullPath(deletion.TenantEntry.FilePath);
            var unSynced = await ScanForUnSyncedChangesFilePaths(fullPath, cToken);

            if (unSynced.Count != 0)
            {
                deletion.AddUnSyncedChanges(unSynced);
            }
        }
    }

    /// <summary>
    /// Determine all files which has been changes and which are not synced to the server yet.
    /// Files without a registry entry are treated as un-synced.
    /// </summary>
    /// <param name="directoryPath">The path to the directory to be scanned</param>
    /// <param name="cToken">Cancellation Token</param>
    /// <returns>A list of file paths</returns>
    public async Task<List<string>> ScanForUnSyncedChangesFilePaths(string directoryPath, CancellationToken cToken)
    {
        // We are scanning the directory sequentially
        // deletion cannot be performed in parallel!
        _logger.Debug($"Scanning '{Obfuscator.Path(directoryPath)}' for not synced changes.");
        var orphanedFileChanges = new List<string>();
        // A tenant whose folder is missing yields an empty list. TenantIntermediatePath then stays
        // unset, which is harmless because no paths need rewriting.
        if(!Directory.Exists(directoryPath))
        {
            return orphanedFileChanges;
        }

        var filePathsToProcess = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories);
        foreach (var filePath in filePathsToProcess)
        {
            cToken.ThrowIfCancellationRequested();

            // Placeholders that are dehydrated and unpinned, or excluded, are skipped without a
            // registry lookup. Any other file still goes through the ignore check and the entry
            // lookup.
            if (Placeholder.IsPlaceholder(filePath))
            {
                var placeholder = Placeholder.FromEntry(filePath);
                if ((!placeholder.IsHydrated && placeholder.IsNotPinned) || placeholder.IsExcluded)
                {
                    continue;
                }
            }
            if(FileNameUtils.IsIgnored(filePath))
            {
                continue;
            }

            // A missing entry or an entry flagged IsLocalChange marks the file as unsynced. A file
            // whose entry exists without a local change is treated as synced and left to be
            // deleted.
            var entry = await _placeholderResource.GetEntryForPlaceholderAsync(filePath, cToken);
            if (entry is null)
            {
                // Entry does not exist immediately consider it as a conflict.
                // This happens if the client is shutdown before all files could be synced with the server.
                var obfuscatedPath = Obfuscator.Path(filePath);
                _logger.Debug($"No entry found for file or directory '{obfuscatedPath}'. Treating it as un-synced.");
                orphanedFileChanges.Add(filePath);
            }
            else
            {
                if (entry.IsLocalChange)
                {
                    var obfuscatedPath = Obfuscator.Path(filePath);
                    var changeType = string.Join(",", entry.ChangeType.GetFlags());
                    var status = string.Join(",", entry.Status.GetFlags());
                    _logger.Debug($"File or directory '{obfuscatedPath}' (ChangeType: {changeType}, Status: {status}, Checksum: {entry.Checksum}) was changed. Treating it as un-synced.");
                    orphanedFileChanges.Add(filePath);
                }
            }
        }

        return orphanedFileChanges;
    }

    /// <summary>
    /// Any exception from the atomic rename, including a directory in use, makes this return false.
    /// Failures to hide or revert a single directory are only logged and do not fail the step.
    /// </summary>
    private async Task<bool> PrepareAllUserDirectoriesDeletion(IEnumerable<TenantDeletion> deletionRequests, CancellationToken cToken)
    {
        try
        {
            _logger.Debug($"Preparing directory deletion for {deletionRequests.Count()} tenants.");

            // ToDictionary throws on a duplicate source path, for example when the same tenant
            // entry is passed twice. That exception is caught below, so the whole deletion is
            // refused.
            var allRenamedDirectories =
                deletionRequests.SelectMany(o => o.UserDataDirectoryRenames).ToDictionary();

            await _fileUtils.RenameDirectoriesAtomicallyAsync(allRenamedDirectories, cToken);

            // _fileUtils.RenameDirectoriesAtomicallyAsync has renamed all the directories at once
            foreach(var renamedDirectory in allRenamedDirectories.Values)
            {
                // Hiding and reverting act on the new obsolete paths, because the original paths
                // no longer exist after the rename.
                TryHideDirectory(renamedDirectory);
                TryRevertDirectory(renamedDirectory);
            }
        }
        catch (Exception x)
        {
            _logger.Warn("Error while preparing tenant directories for deletion", x);
            return false;
        }
        return true;
    }

    private void TryHideDirectory(string directory)
    {
        try
        {
            _fileUtils.HideDirectory(directory);
        }
        catch(Exception x)
        {
            _logger.Warn("Failed to hide directory for deletion", x);
        }
    }

    private void TryRevertDirectory(string directory)
    {
        try
        {
            _placeholderUtils.RevertDirectoryPlaceholder(directory);
        }
        catch(Exception x)
        {
            _logger.Warn("Failed to revert directory to a regular directory for deletion", x);
        }
    }

    private async Task MoveChangedFilesToLostAndFoundAsync(IEnumerable<TenantDeletion> deletionRequests, CancellationToken cToken)
    {
        foreach (var deletionRequest in deletionRequests)
        {
            // The scan recorded paths under the original tenant folder. These are rewritten to the
            // renamed folder, where the files now live.
            var unSyncedFiles = deletionRequest.GetUnSyncedChangesFromIntermediateDirectory();

            foreach (var changedFilePath in unSyncedFiles)
            {
                try
                {
                    // A failed move is logged and skipped, so one bad file does not stop the
                    // remaining files or tenants.
                    await _lostFoundResource.MoveFileToLostFoundFolderAsync(changedFilePath, deletionRequest.TenantEntry.DisplayName, cToken);
                }
                catch (Exception x)
                {
                    _logger.Warn($"Failed to move document '{Obfuscator.Path(changedFilePath)}' to lost and found", x);
                }
            }
        }
    }

    /// <summary>
    /// Holds the per-tenant state for one deletion: the source-to-obsolete rename map, computed
    /// once at construction, and the unsynced files found by the scan.
    /// </summary>
    private class TenantDeletion
    {
        public bool HasUnSyncedChanges => UnSyncedChanges.Count != 0;
        public RegistryEntry TenantEntry { get; }
        private List<string> UnSyncedChanges { get; } = new List<string>();
        private string FullTenantPath { get; }
        /// <summary>
        /// Set only when the tenant directory exists at construction time. Otherwise the scan finds
        /// no files, so GetUnSyncedChangesFromIntermediateDirectory never reads this value.
        /// </summary>
        private string TenantIntermediatePath { get; set; } = null!;
        public Dictionary<string, string> UserDataDirectoryRenames { get; } = new Dictionary<string, string>();

        public TenantDeletion(RegistryEntry tenantEntry)
        {
            TenantEntry = tenantEntry;
            FullTenantPath = DataPathUtils.GetFullPath(tenantEntry.FilePath);
            LoadDeletionInfo();
        }

        public void AddUnSyncedChanges(IEnumerable<string> unSyncedChanges)
        {
            UnSyncedChanges.AddRange(unSyncedChanges);
        }

        public IEnumerable<string> GetUnSyncedChangesFromIntermediateDirectory()
        {
            // Plain string replacement of every occurrence. With FullTenantPath "C:\Data\T1", the
            // path "C:\Data\T1\a\b.txt" becomes TenantIntermediatePath followed by "\a\b.txt".
            return UnSyncedChanges.Select(o => o.Replace(FullTenantPath, TenantIntermediatePath));
        }

        private void LoadDeletionInfo()
        {
            var tenantCurrentPath = DataPathUtils.GetFullPath(TenantEntry.FilePath);
            var tenantObsoletePath = FileNameUtils.GetObsoletePath(tenantCurrentPath);
            // Only directories that exist at construction time are added to the rename map.
            // Anything created afterwards is not renamed.
            if (Directory.Exists(tenantCurrentPath))
            {
                TenantIntermediatePath = tenantObsoletePath;
                UserDataDirectoryRenames.Add(tenantCurrentPath, tenantObsoletePath);
            }

            // Each tenant also owns per-user folders under the document, conflict file and preview
            // data roots. These are renamed together with the tenant folder, so all user data is
            // moved in the same atomic step.
            var userDataPaths = GetAllUserDataPaths(TenantEntry.UserId);
            foreach (var currentUserDataPath in userDataPaths)
            {
                if (Directory.Exists(currentUserDataPath))
                {
                    var obsoletePath = FileNameUtils.GetObsoletePath(currentUserDataPath);
                    UserDataDirectoryRenames.Add(currentUserDataPath, obsoletePath);
                }
            }
        }

        private static string[] GetAllUserDataPaths(string userId)
        {
            var documentDataPath = Path.Combine(DataPathUtils.GetDocumentDataPath(), userId);
            var conflictFileDataPath = Path.Combine(DataPathUtils.GetConflictFileDataPath(), userId);
            var previewDataPath = Path.Combine(DataPathUtils.GetPreviewDataPath(), userId);

            return new[] { conflictFileDataPath, documentDataPath, previewDataPath };
        }
    }
}
