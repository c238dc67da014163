using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
	/// <summary>
	/// Timeline endpoint to handle folder-link-deleted timeline events.
	/// </summary>
	[TimelineEndpoint("folder-link-deleted")]
	public sealed class FolderExternalLinkDeleted : TimelineEventEndpoint
	{
		#region Fields

		private readonly ILog _logger = LogManager.GetLogger(typeof(FolderExternalLinkDeleted));

		private readonly IRegistryPersistence _registryPersistence;

		private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;

		#endregion

		#region Constructors

		/// <see cref="TimelineEventEndpoint.TimelineEventEndpoint()"/>
		public FolderExternalLinkDeleted(IRegistryPersistence registryPersistence, ISyncCustomShellStatusService syncCustomShellStatusService)
		{
			_registryPersistence = registryPersistence;
			_syncCustomShellStatusService = syncCustomShellStatusService;
		}

		#endregion

		#region Overrides of TimelineEventEndpoint

		/// <inheritDoc />
		public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
		{
			string folderId = entry.GetStringDetail("folder");

			RegistryEntry folderEntry = await _registryPersistence.LoadFolderByIdAsync(folderId, cToken).ConfigureAwait(true);
			// Folders not in the registry are skipped; only registry state and the shell icon
			// change here, never the file system.
			if (folderEntry == null)
			{
				_logger.Warn($"Ignoring external link deletion on folder because the folder {folderId} does not exist locally.");
				return;
			}

			// Clears Linked and sets NEEDS_ICON_UPDATE, the reverse of the
			// flag change made when a link is created.
			await _registryPersistence.UpdateStatusByBackendIdAsync(folderId, RegistryStatus.Linked, RegistryStatus.NEEDS_ICON_UPDATE, cToken).ConfigureAwait(true);

			// Update folders status in shell extension
			_syncCustomShellStatusService.UpdateSyncStatusById(folderEntry.Id);

			// Notify locally created folder to trigger clearing snooze timer
			Notifications.SyncEventOccurredAsync?.Invoke(
				SyncEvent.FromTimelineEvent(folderEntry, entry));
		}

		#endregion
	}
}
