/*
 * Undoes a failed folder creation. Before touching the folder itself, it finds registry entries
 * below the folder's path that still carry a scheduled move. It reverts those moves through the
 * document and folder move-revert resources without notifying the user for each one. Then it adds
 * ScheduledCreateFailure to the folder's row, refreshes its shell sync status and shows a single
 * toast. If any child revert fails with a TemporaryException, a TemporaryException is thrown after
 * the loop. That exception stops the whole revert before the folder's status changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using log4net;

namespace TorneTor.Resource.Revert
{
    public class FolderRevertCreateResource : IRevertResource
    {
        private readonly IDbExecutor _dbExecutor;
        private readonly ISyncCustomShellStatusService _shellStatusService;
        private readonly IFolderRevertMoveResource _folderRevertMoveResource;
        private readonly IDocumentRevertMoveResource _documentRevertMoveResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof(FolderRevertCreateResource));

        public FolderRevertCreateResource(IDbExecutor dbExecutor, ISyncCustomShellStatusService shellStatusService,
            IFolderRevertMoveResource folderRevertMoveResource, IDocumentRevertMoveResource documentRevertMoveResource)
        {
            _dbExecutor = dbExecutor;
            _shellStatusService = shellStatusService;
            _folderRevertMoveResource = folderRevertMoveResource;
            _documentRevertMoveResource = documentRevertMoveResource;
        }

        public async Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true)
        {
            // This runs first and may throw TemporaryException. The status write, shell refresh
            // and toast below are then skipped for this attempt.
            await RevertAnyChildrenMovedToFolderAsync(entry, errorCode, cToken);

            // The remove mask is NONE and the add mask is ScheduledCreateFailure, so existing
            // flags stay. This write is a single ExecuteAsync call, not a transaction.
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token) =>
                persistence.UpdateStatusByIdAsync(entry.Id, RegistryStatus.NONE, RegistryStatus.ScheduledCreateFailure, token), cToken);
            // Runs after the status write; the method name is passed as the caller tag.
            _shellStatusService.UpdateSyncStatusById(entry.Id, nameof(RevertChangeAsync));
            if (notifyUser && Notifications.ShowToast != null)
            {
                Notifications.ShowToast(ToastSettings.EntryError(Messages.FolderCouldNotBeCreated, entry));
            }
        }

        private async Task RevertAnyChildrenMovedToFolderAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken)
        {
            // Loads every registry entry under the folder's path, keeps those with IsScheduledMove
            // and sorts them by path length. This puts ancestors before their descendants, e.g.
            // "A\Docs" (6 chars) before "A\Docs\x.txt" (12).
            var childrenMovedToFolder = (await _dbExecutor.InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>(
                        (p, token) => p.GetAllChildEntriesAsync(entry.FilePath, token), cToken))
                .Where(o => o.IsScheduledMove).OrderBy(o => o.FilePath.Length).ToArray();
            // With no scheduled-move children, the folder revert continues straight to the status
            // update.
            if (childrenMovedToFolder.Length == 0)
            {
                return;
            }
            _logger.Debug($"Folder has {childrenMovedToFolder.Length} child(ren) marked for move. Reverting the move.");
            // Shortest paths first: reverting a moved ancestor also takes its descendants along,
            // so entries below an already processed path are skipped.
            var processedPaths = new List<string>();
            // The failure is remembered instead of thrown at once, so one temporary failure does
            // not stop the remaining siblings from being tried.
            var anyChildFailedTemporarily = false;
            foreach (var child in childrenMovedToFolder)
            {
                // The trailing separator keeps siblings with a common prefix apart, e.g. "A\Docs2"
                // is not treated as lying under "A\Docs". The comparison ignores case.
                if (processedPaths.Any(path => child.FilePath.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // The path is recorded before the attempt, so its descendants are skipped even
                // when this child's revert fails temporarily.
                processedPaths.Add(child.FilePath);
                if (!await TryRevertChildMoveAsync(child, errorCode, cToken))
                {
                    anyChildFailedTemporarily = true;
                }
            }
            if (anyChildFailedTemporarily)
            {
                // The folder's own revert is aborted by this exception, leaving its status
                // unchanged.
                throw new TemporaryException($"At least one child moved into {entry.LogName} could not be reverted yet. Will retry.");
            }
        }

        // Returns false if the child could not be reverted right now because of a temporary failure.
        private async Task<bool> TryRevertChildMoveAsync(RegistryEntry child, int? errorCode, CancellationToken cToken)
        {
            // Entries of any other FileType fall through the switch and still count as success.
            // Exceptions other than TemporaryException propagate and end the loop.
            try
            {
                switch (child.FileType)
                {
                    case RegistryType.Document:
                        // notifyUser: false to avoid spurious dialogs, as the user did not see these separately as its nested children
                        await _documentRevertMoveResource.RevertChangeAsync(child, errorCode, cToken, false);
                        break;
                    case RegistryType.Folder:
                        // Folder children are also reverted silently; the user gets only the
                        // folder-creation toast.
                        await _folderRevertMoveResource.RevertChangeAsync(child, errorCode, cToken, false);
                        break;
                }
                return true;
            }
            catch (TemporaryException e)
            {
                _logger.Warn($"Could not revert move of {child.LogName} yet: {e.Message}");
                return false;
            }
        }
    }
}
