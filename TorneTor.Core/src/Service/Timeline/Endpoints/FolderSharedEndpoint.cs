/*
 * Handles a folder-shared timeline event by making sure the shared folder is marked Shared
 * locally, creating the folder first when needed. A folder with no registry entry is created from
 * the backend's description only when neither its collection nor any folder on its path exists
 * locally and none of those ancestors is hidden. The Shared flag is set in the registry and on the
 * in-memory entry only when it is missing, followed by a shell status refresh. A sync event is
 * raised only when an entry exists.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.LocationVisibility;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Folders;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Status;
using TorneTor.Utils.SyncEvents;
using log4net;
using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Service.Timeline.Endpoints
{
	/// <summary>
	/// Timeline endpoint to handle folder-shared timeline events.
	/// </summary>
	[TimelineEndpoint("folder-shared")]
	public sealed class FolderSharedEndpoint : TimelineEventEndpoint
	{
		private readonly ILog _logger = LogManager.GetLogger(typeof(FolderSharedEndpoint));

		private readonly IRegistryPersistence _registryPersistence;

		private readonly IFolderRestClient _folderRestClient;

		private readonly IFolderSyncResource _folderSyncResource;

		private readonly ISyncCustomShellStatusService _shellStatusService;

		private readonly IHiddenLocationPersistence _hiddenLocationPersistence;

		public FolderSharedEndpoint(IRegistryPersistence registryPersistence, IFolderRestClient folderRestClient, IFolderSyncResource folderSyncResource, ISyncCustomShellStatusService shellStatusService, IHiddenLocationPersistence hiddenLocationPersistence)
		{
			_registryPersistence = registryPersistence;
			_folderRestClient = folderRestClient;
			_folderSyncResource = folderSyncResource;
			_shellStatusService = shellStatusService;
			_hiddenLocationPersistence = hiddenLocationPersistence;
		}

		/// <inheritDoc />
		public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
		{
			string folderId = entry.GetStringDetail("folder");

			RegistryEntry folderEntry = await _registryPersistence.LoadFolderByIdAsync(folderId, cToken).ConfigureAwait(true);

			if (folderEntry == null)
			{
				// CreateFolderFromShare returns null when the collection or an ancestor is already
				// local or hidden; MarkFolderAsSharedAsync and the check below both handle that
				// null.
				folderEntry = await CreateFolderFromShare(userId, folderId, cToken);
			}

			await MarkFolderAsSharedAsync(folderEntry, cToken);

			// folderEntry is null when the folder was neither found nor created, and then no sync
			// event is raised.
			if (folderEntry != null)
			{
				Notifications.SyncEventOccurredAsync?.Invoke(
					SyncEvent.FromTimelineEvent(folderEntry, entry));
			}
		}

		/// <summary>
		/// Creates a share folder in the local filesystem if none of its ancestors exists locally and the collection does not exist either.
		/// </summary>
		private async Task<RegistryEntry> CreateFolderFromShare(string userId, string folderId, CancellationToken cToken)
		{
			RegistryEntry tenantEntry = await _registryPersistence.LoadTenantForUserAsync(userId, cToken).ConfigureAwait(true);

			// Collection and parent id fields are requested on top of the defaults because the
			// ancestor checks below read folder.Collection and folder.Path.
			Folder folder = await _folderRestClient.GetFolderAsync(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.Collection, FolderOptionalFields.ParentId), cToken).ConfigureAwait(true);

			// A null Collection skips this check and moves on to the path check.
			if (folder.Collection != null && await _registryPersistence.LoadCollectionByBackendIdAsync(folder.Collection, cToken).ConfigureAwait(true) != null)
			{
				_logger.DebugFormat("Collection '{0}' for shared folder '{1}' exists locally. Not creating shared folder.", folder.Collection, folder.Id);
				return null;
			}

			// A null or empty Path skips the registry lookups entirely.
			if (folder.Path?.Any() == true && await AnyFolderExistsAsync(folder.Path, cToken).ConfigureAwait(true))
			{
				_logger.DebugFormat("A parent folder for shared folder '{0}' exists locally. Not creating shared folder.", folder.Id);
				return null;
			}

			if (await IsAnyAncestorHiddenAsync(folder, cToken).ConfigureAwait(true))
			{
				_logger.DebugFormat("The collection or a parent folder of shared folder '{0}' is hidden. Not creating shared folder.", folder.Id);
				return null;
			}

			// The new folder is created under the tenant entry loaded for this user at the start.
			return await _folderSyncResource.CreateFolderLocallyAsync(tenantEntry, folder, cToken).ConfigureAwait(true);
		}

		/// <summary>
		/// Marks a share folder as such if it has not been marked before.
		/// </summary>
		private async Task MarkFolderAsSharedAsync(RegistryEntry folderEntry, CancellationToken cToken)
		{
			// Returning when Shared is already set keeps repeated events from rewriting the status
			// and refreshing the shell again.
			if (folderEntry == null || folderEntry.Status.HasFlag(RegistryStatus.Shared))
			{
				return;
			}

			await _registryPersistence.UpdateStatusByIdAsync(folderEntry.Id, RegistryStatus.NONE, RegistryStatus.Shared, cToken).ConfigureAwait(true);
			// The in-memory flag is also set, so the caller's entry reflects Shared without being
			// reloaded.
			folderEntry.Status |= RegistryStatus.Shared;
			_shellStatusService.UpdateSyncStatusById(folderEntry.Id);
		}

		/// <summary>
		/// Checks the hidden_location table for any cloud location that has this folder as ancestor.
		/// </summary>
		private async Task<bool> IsAnyAncestorHiddenAsync(Folder folder, CancellationToken cToken)
		{
			// ToList builds a new list, so adding the collection leaves folder.Path unchanged.
			// Example: Path [f1, f2] with Collection c1 gives [f1, f2, c1], while a null Path and
			// a null Collection give false without a query.
			List<string> ancestorIds = (folder.Path ?? new List<string>()).ToList();
			if (folder.Collection != null)
			{
				ancestorIds.Add(folder.Collection);
			}

			if (ancestorIds.Count == 0)
			{
				return false;
			}

			return (await _hiddenLocationPersistence.GetHiddenLocationIdsAmongAsync(ancestorIds, cToken).ConfigureAwait(true)).Any();
		}

		/// <summary>
		/// Checks whether one of the parent folders exists locally.
		/// </summary>
		private async Task<bool> AnyFolderExistsAsync(List<string> parents, CancellationToken cToken)
		{
			// Parents are checked one query at a time in path order, and the loop stops at the
			// first one found in the registry; an empty list returns false.
			foreach (string folderId in parents)
			{
				if (await _registryPersistence.LoadFolderByIdAsync(folderId, cToken).ConfigureAwait(true) != null)
				{
					return true;
				}
			}

			return false;
		}
	}
}
