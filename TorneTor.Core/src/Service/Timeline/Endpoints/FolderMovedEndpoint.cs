/*
 * Applies a folder-moved timeline event to the local copy. Hidden-location data for the folder is
 * refreshed first. Then the folder's registry entry and the target are loaded; the target is the
 * "parent" detail, or the "collection" detail when the parent is null or "none". Unknown folders
 * are handed to the folder-created endpoint, and folders already changed locally or missing on
 * disk are skipped. A missing or not yet initially synced target makes the folder be deleted
 * locally instead of moved. Otherwise, after a lock check on child files, the move and the cleanup
 * of former parents run in one database transaction. Shell status is then refreshed for the old
 * and new parents and a sync event is raised.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource;
using TorneTor.Resource.Folders;
using TorneTor.Resource.Location;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
	/// <summary>
	/// Timeline endpoint to handle folder-moved timeline events.
	/// </summary>
	[TimelineEndpoint("folder-moved")]
	public sealed class FolderMovedEndpoint : TimelineEventEndpoint
	{
		private readonly ILog _logger = LogManager.GetLogger(typeof(FolderMovedEndpoint));

		private readonly IDbExecutor _dbExecutor;

		private readonly IFileSystemResource _fileSystemResource;

		private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;

		private readonly ISyncResource _syncResource;

		private readonly IRegistryPersistenceResource _registryPersistenceResource;

		private readonly IFolderSyncResource _folderSyncResource;

		private readonly IHiddenLocationResource _hiddenLocationResource;

		public FolderMovedEndpoint(IDbExecutor dbExecutor, IFileSystemResource fileSystemResource, ISyncCustomShellStatusService syncCustomShellStatusService, ISyncResource syncResource, IRegistryPersistenceResource registryPersistenceResource, IFolderSyncResource folderSyncResource, IHiddenLocationResource hiddenLocationResource)
		{
			_dbExecutor = dbExecutor;
			_fileSystemResource = fileSystemResource;
			_syncCustomShellStatusService = syncCustomShellStatusService;
			_syncResource = syncResource;
			_registryPersistenceResource = registryPersistenceResource;
			_folderSyncResource = folderSyncResource;
			_hiddenLocationResource = hiddenLocationResource;
		}

		/// <inheritDoc />
		public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
		{
			var folderId = entry.GetStringDetail("folder");
			var targetFolderId = entry.GetStringDetail("parent");
			var collectionId = entry.GetStringDetail("collection");

			// This refresh runs before any registry lookup, so it also happens for events that are
			// later forwarded or skipped.
			await _hiddenLocationResource.RefreshFolderAsync(userId, folderId, cToken).ConfigureAwait(true);

			RegistryEntry folderEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((persistence, token) => persistence.LoadFolderByIdAsync(folderId, token), cToken).ConfigureAwait(true);

			if (folderEntry == null)
			{
				// A folder with no registry entry is treated as new, and the same event is
				// processed by the folder-created endpoint.
				await this.ForwardEndpointProcessing("folder-created", entry, userId, cToken).ConfigureAwait(true);
				return;
			}

			if (folderEntry.IsMovedDeletedOrRenamed)
			{
				_logger.WarnFormat("Skipping folder '{0}' move to folder '{1}', as it has been marked for move or deletion locally.", folderEntry.Id, targetFolderId);
				return;
			}

			if (!folderEntry.ExistsInFileSystem)
			{
				_logger.WarnFormat("Skipping folder '{0}' move to folder '{1}', as it no longer exists locally.", folderEntry.Id, targetFolderId);
				return;
			}

			// Example: parent "none" with collection "c1" loads the entry for "c1", while parent
			// "f7" loads "f7" whatever the collection is.
			RegistryEntry targetFolderEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((persistence, token) => persistence.LoadFirstByBackendIdAsync(targetFolderId != null && targetFolderId != "none" ? targetFolderId : collectionId, token), cToken).ConfigureAwait(true);

			if (targetFolderEntry == null || targetFolderEntry.NeedsInitialSync)
			{
				_logger.Debug($"Target folder or collection '{targetFolderId}' is not available yet. Trying to delete folder {folderEntry.LogName}.");
				// The folder is removed locally instead of being moved to a target that cannot
				// receive it; targetFolderEntry passed here may be null.
				await _dbExecutor.ExecuteAsync<IRegistryPersistence>(async (persistence, token) => await _folderSyncResource.TryDeleteFolderOrThrowIfChanged(persistence, folderEntry, targetFolderEntry, token), cToken).ConfigureAwait(true);

				// Notify locally deleted folder to trigger clearing snooze timer
				Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(folderEntry, entry));
				return;
			}

			// Comparing the registry parent id with the target's id skips the file-system work
			// when the folder already sits under the target.
			if (folderEntry.ParentId == targetFolderEntry.Id)
			{
				_logger.DebugFormat("Folder '{0}' is already at the correct location.", folderId);
				return;
			}

			if (TestFileLockMultiple.IsAnyChildEntryLockedForMoveOrRename(folderEntry))
			{
				_logger.ErrorFormat("Not able to get exclusive handles for all affected files to be moved in folder: {0}", Obfuscator.Path(folderEntry.FilePath));
				throw new TemporaryException("Not able to get exclusive handles for all affected files to be moved.");
			}

			// The former parent id and directory are captured before the move so the cleanup and
			// the shell refresh use the folder's old location.
			string previousParentId = folderEntry.ParentId;
			string previousParentPath = Path.GetDirectoryName(folderEntry.FilePath);

			// Move the folder
			await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
			{
				await _fileSystemResource.MoveFolderAsync(persistence, folderEntry, targetFolderEntry.Id, folderEntry.FileName, token);
				// The cleanup runs inside the same transaction as the move, so both registry
				// changes are applied together.
				await CleanupObsoleteParentsAsync(persistence, previousParentId, previousParentPath, token);
			}, cToken);

			// Update folder status in shell extension
			_syncCustomShellStatusService.UpdateSyncStatusById(previousParentId);
			_syncCustomShellStatusService.UpdateSyncStatusById(targetFolderEntry.Id);

			// Notify locally moved folder to trigger clearing snooze timer
			Notifications.SyncEventOccurredAsync?.Invoke(
				SyncEvent.FromTimelineEvent(folderEntry, entry));
		}

		/// <summary>
		/// Removes the parents of the previous location of the folder if they are not synced anymore and empty.
		/// </summary>
		private async Task CleanupObsoleteParentsAsync(IRegistryPersistence registryPersistence, string previousParentId, string previousParentPath, CancellationToken cToken)
		{
			// Empty unsynced ancestors, starting from previousParentId, are removed only when the
			// former parent directory is no longer a synced path.
			if (!await _registryPersistenceResource.IsSyncedPathAsync(registryPersistence, previousParentPath, cToken).ConfigureAwait(true))
			{
				await _syncResource.RemoveAllNotSyncedEmptyParentsAsync(registryPersistence, previousParentId, cToken).ConfigureAwait(true);
			}
		}
	}
}
