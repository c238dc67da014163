/*
 * Handles a folder-link-edited timeline event by checking that the folder named in the event's
 * "folder" detail has a local registry entry and, if so, raising a sync event for it. Unlike the
 * link-created and link-deleted endpoints, it changes neither registry status flags nor shell
 * status.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
	/// <summary>
	/// Timeline endpoint to handle folder-link-edited timeline events.
	/// </summary>
	[TimelineEndpoint("folder-link-edited")]
	public sealed class FolderExternalLinkEdited : TimelineEventEndpoint
	{
		#region Fields

		private readonly ILog _logger = LogManager.GetLogger(typeof(FolderExternalLinkEdited));

		private readonly IRegistryPersistence _registryPersistence;

		#endregion

		#region Constructors

		/// <see cref="TimelineEventEndpoint.TimelineEventEndpoint()"/>
		public FolderExternalLinkEdited(IRegistryPersistence registryPersistence)
		{
			_registryPersistence = registryPersistence;
		}

		#endregion

		#region Overrides of TimelineEventEndpoint

		/// <inheritDoc />
		public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
		{
			string folderId = entry.GetStringDetail("folder");

			RegistryEntry folderEntry = await _registryPersistence.LoadFolderByIdAsync(folderId, cToken).ConfigureAwait(true);
			// A missing entry is only logged as a warning, and the event ends without any
			// notification.
			if (folderEntry == null)
			{
				_logger.Warn($"Ignoring external link edit on folder because the folder {folderId} does not exist locally.");
				return;
			}

			// Notify locally created folder to trigger clearing snooze timer
			Notifications.SyncEventOccurredAsync?.Invoke(
				SyncEvent.FromTimelineEvent(folderEntry, entry));
		}

		#endregion
	}
}
