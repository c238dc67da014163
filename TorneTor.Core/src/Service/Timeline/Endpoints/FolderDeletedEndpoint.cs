/*
 * Handles a folder-deleted timeline event by removing the matching locally synced folder and its
 * hidden-location records. The folder id comes from the event's "folder" detail and is looked up
 * in the registry. An unknown id only clears hidden-location rows, and an entry whose folder is
 * already gone from disk is left alone. Before deleting, every child file is checked for locks,
 * and a lock raises TemporaryException before anything is removed. After the folder is deleted,
 * its hidden-location rows and those of its descendants are removed and a sync event is raised.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Notification;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
	/// <summary>
	/// Timeline endpoint to handle folder-deleted timeline events.
	/// </summary>
	[TimelineEndpoint("folder-deleted")]
	public sealed class FolderDeletedEndpoint : TimelineEventEndpoint
	{
		private readonly ILog _logger = LogManager.GetLogger(typeof(FolderDeletedEndpoint));

		private readonly IRegistryPersistence _registryPersistence;

		private readonly IFileSystemResource _fileSystemResource;

		private readonly IHiddenLocationPersistence _hiddenLocationPersistence;

		public FolderDeletedEndpoint(IRegistryPersistence registryPersistence, IFileSystemResource fileSystemResource, IHiddenLocationPersistence hiddenLocationPersistence)
		{
			_registryPersistence = registryPersistence;
			_fileSystemResource = fileSystemResource;
			_hiddenLocationPersistence = hiddenLocationPersistence;
		}

		/// <inheritDoc />
		public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
		{
			var folderId = entry.GetStringDetail("folder");

			RegistryEntry folderEntry = await _registryPersistence.LoadFolderByIdAsync(folderId, cToken).ConfigureAwait(true);

			if (folderEntry == null)
			{
				_logger.Debug($"Folder '{folderId}' is not synced. Ignoring folder delete.");
				// Hidden-location rows for this id and its descendants are dropped even though no
				// local folder exists, so none are left behind for a folder deleted in the cloud.
				await _hiddenLocationPersistence.RemoveWithDescendantsAsync(folderId, cToken);
				return;
			}

			if (!folderEntry.ExistsInFileSystem)
			{
				_logger.Debug($"Folder {folderEntry.LogName} no longer exists at the location indicated by the registry. Ignoring folder delete.");
				return;
			}

			// Test for lock of any child file
			if (TestFileLockMultiple.IsAnyChildEntryLockedForDelete(folderEntry))
			{
				throw new TemporaryException("Deletion of folder " + folderEntry.LogName + " cannot be processed at this point because on or more containing files are locked.");
			}

			// The folder is deleted on disk before its hidden-location rows are removed, so if the
			// delete throws, those rows remain and no sync event is raised.
			await _fileSystemResource.DeleteFolderAsync(folderEntry, cToken);
			await _hiddenLocationPersistence.RemoveWithDescendantsAsync(folderId, cToken);

			// Notify localized deletion success
			Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(folderEntry, entry));
		}
	}
}
