/*
 * Applies a folder-renamed timeline event by renaming the matching local folder to the name the
 * backend now reports. The registry entry is looked up by backend id. Missing entries, entries
 * already moved, deleted or renamed locally, and folders gone from disk are skipped. The current
 * folder is fetched through the REST client and its name is cleaned with FileNameUtils.CleanName,
 * so both the comparison and the rename use the same cleaned name. Child-file locks raise
 * TemporaryException before any change, and the rename-or-merge runs in a database transaction
 * before the sync event is raised.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
	/// <summary>
	/// Timeline endpoint to handle folder-renamed timeline events.
	/// </summary>
	[TimelineEndpoint("folder-renamed")]
	public sealed class FolderRenamedEndpoint : TimelineEventEndpoint
	{
		private readonly ILog _logger = LogManager.GetLogger(typeof(FolderRenamedEndpoint));

		private readonly IDbExecutor _dbExecutor;

		private readonly IFileSystemResource _fileSystemResource;

		private readonly IFolderRestClient _folderRestClient;

		public FolderRenamedEndpoint(IDbExecutor dbExecutor, IFileSystemResource fileSystemResource, IFolderRestClient folderRestClient)
		{
			_dbExecutor = dbExecutor;
			_fileSystemResource = fileSystemResource;
			_folderRestClient = folderRestClient;
		}

		/// <inheritDoc />
		public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
		{
			var folderId = entry.GetStringDetail("folder");

			RegistryEntry registryEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>((persistence, token) => persistence.LoadFirstByBackendIdAsync(folderId, token), cToken).ConfigureAwait(true);

			if (registryEntry == null)
			{
				_logger.Debug($"Will not rename folder '{folderId}' as it could not be found in the registry.");
				return;
			}

			if (registryEntry.IsMovedDeletedOrRenamed)
			{
				_logger.WarnFormat("Skipping folder {0} rename, as it has been moved or deleted locally.", registryEntry.LogName);
				return;
			}

			if (!registryEntry.ExistsInFileSystem)
			{
				_logger.WarnFormat("Skipping folder {0} rename, as it no longer exists locally.", registryEntry.LogName);
				return;
			}

			// The event supplies only the folder id, so the new name comes from a fresh request
			// for this folder made as this user.
			Folder folder = await _folderRestClient.GetFolderAsync(userId, folderId, FolderFields.DEFAULT, cToken).ConfigureAwait(true);
			string folderCleanName = FileNameUtils.CleanName(folder);

			// The cleaned backend name is compared with the local file name; equal names mean
			// there is nothing to rename, and no lock check or transaction takes place.
			if (folderCleanName == registryEntry.FileName)
			{
				_logger.DebugFormat("Folder {0} already has new name {1}.", folder.Id, folderCleanName);
				return;
			}

			// Test for lock of any child file
			if (TestFileLockMultiple.IsAnyChildEntryLockedForMoveOrRename(registryEntry))
			{
				_logger.ErrorFormat("Not able to get exclusive handles for all affected files to be renamed in folder: {0}", Obfuscator.Path(registryEntry.FilePath));
				throw new TemporaryException("Not able to get exclusive handles for all affected files to be renamed.");
			}

			// Rename or merge the folder
			await _dbExecutor.TransactionalAsync<IRegistryPersistence>((persistence, token) =>
				_fileSystemResource.RenameOrMergeFolder(persistence, registryEntry, folderCleanName, token), cToken).ConfigureAwait(true);

			// Notify locally renamed folder to trigger clearing snooze timer
			Notifications.SyncEventOccurredAsync?.Invoke(
				SyncEvent.FromTimelineEvent(registryEntry, entry));
		}
	}
}
