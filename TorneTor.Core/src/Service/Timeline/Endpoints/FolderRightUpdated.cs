/*
 * Applies a folder-right-updated timeline event to a locally synced folder. The "sharee-type",
 * "right" and "sharee-id" details decide whether the event is relevant. A user-type change for a
 * different user is ignored, while other sharee types pass whatever the assignee is. The right
 * string is converted with FromString, and NONE and Unset results are dropped before the registry
 * is read. For a folder present locally, IRightsResource updates the rights with a USER or GROUP
 * target type, and then a sync event is raised.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Rights;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
	/// <summary>
	/// Timeline endpoint to handle folder-right-updated timeline events.
	/// </summary>
	[TimelineEndpoint("folder-right-updated")]
	public sealed class FolderRightUpdated : TimelineEventEndpoint
	{
		#region Fields

		private readonly ILog _logger = LogManager.GetLogger(typeof(FolderRightUpdated));

		private readonly IRegistryPersistence _registryPersistence;

		private readonly IRightsResource _rightsResource;

		#endregion

		#region Constructors

		/// <see cref="TimelineEventEndpoint.TimelineEventEndpoint()"/>
		public FolderRightUpdated(IRegistryPersistence registryPersistence, IRightsResource rightsResource)
		{
			_registryPersistence = registryPersistence;
			_rightsResource = rightsResource;
		}

		#endregion

		#region Overrides of TimelineEventEndpoint

		/// <inheritDoc />
		public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
		{
			string folderId = entry.GetStringDetail("folder");
			string type = entry.GetStringDetail("sharee-type");
			string right = entry.GetStringDetail("right");
			string assigneeId = entry.GetStringDetail("sharee-id");

			// Ignore all unrelated or invalid timeline events
			if (type == "user" && userId != assigneeId)
			{
				_logger.Debug($"Ignoring folder right update for '{folderId}'. Assignee '{assigneeId}' is not the current user.");
				return;
			}

			// NONE marks a right string that is not valid, and Unset a right this endpoint does
			// not process; both return before any registry or rights call.
			RegistryRight registryRight = right.FromString();

			if (registryRight == RegistryRight.NONE)
			{
				_logger.Debug($"Ignoring folder right update for '{folderId}'. The right '{right}' is not valid.");
				return;
			}

			if (registryRight == RegistryRight.Unset)
			{
				_logger.Debug($"Ignoring folder right update for '{folderId}'. The right '{registryRight}' is not processed by this endpoint.");
				return;
			}

			RegistryEntry folderEntry = await _registryPersistence.LoadFolderByIdAsync(folderId, cToken).ConfigureAwait(true);

			if (folderEntry == null)
			{
				_logger.Debug($"Ignoring folder right update for folder '{folderId}'. The folder does not exist locally.");
				return;
			}

			// The log shows the entry's right as loaded, before UpdateRightsOnEntryAsync applies
			// the new one.
			_logger.Info($"Folder rights update for {folderEntry.LogName} from '{folderEntry.Right}' to '{registryRight}'.");

			// Only the type string "user" maps to USER; every other value maps to GROUP.
			await _rightsResource.UpdateRightsOnEntryAsync(folderId, registryRight, type == "user" ? RightsShareTargetType.USER : RightsShareTargetType.GROUP, assigneeId, cToken).ConfigureAwait(true);

			// Notify locally updated folder to trigger clearing snooze timer
			Notifications.SyncEventOccurredAsync?.Invoke(
				SyncEvent.FromTimelineEvent(folderEntry, entry));
		}

		#endregion
	}
}
