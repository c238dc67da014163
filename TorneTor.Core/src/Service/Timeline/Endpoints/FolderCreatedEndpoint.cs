/*
 * Adds a folder created on the server to the local registry when its parent is synced. The handler
 * resolves the parent from the event. A missing or "none" parent stands for the collection root,
 * so the collection entry is used in its place. The folder is skipped if that parent is absent,
 * marked deleted or still waiting for initial sync, or if the folder is already registered.
 * Otherwise the folder is fetched with its collection field and created or connected under the
 * parent, and a sync event is raised.
 */
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Folders;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("folder-created")]
    public sealed class FolderCreatedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FolderCreatedEndpoint));

        private readonly IFolderRestClient _folderRestClient;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IFolderSyncResource _folderSyncResource;

        public FolderCreatedEndpoint(IFolderRestClient folderRestClient, IRegistryPersistence registryPersistence, IFolderSyncResource folderSyncResource)
        {
            _folderRestClient = folderRestClient;
            _registryPersistence = registryPersistence;
            _folderSyncResource = folderSyncResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var folderId = entry.GetStringDetail("folder");
            var collectionId = entry.GetStringDetail("collection");
            var parentId = entry.GetStringDetail("parent");

            // The parent is resolved before anything else, since every later check depends on it.
            var parentEntry = await GetParentEntryAsync(parentId, collectionId, cToken);

            // The parent's status is read with ?. because this log line runs before the null check
            // below.
            _logger.DebugFormat("HandleFolderCreatedAsync folderId: {0}, parentId: {1}, parentStatus: {2}", folderId, parentId, parentEntry?.Status);

            if (parentEntry == null)
            {
                _logger.Debug($"Will not add folder as it's parent '{parentId}' or collection '{collectionId}' could not be found locally.");
                return;
            }

            if (parentEntry.IsDeleted)
            {
                _logger.Debug($"Will not add folder as it's parent {parentEntry.LogName} is marked for deletion.");
                return;
            }

            // A parent that is still awaiting initial sync is skipped here.
            if (parentEntry.NeedsInitialSync)
            {
                _logger.Debug($"Will not add folder as it's parent {parentEntry.LogName} is still awaiting initial sync.");
                return;
            }

            // A folder already in the registry only produces a warning; the event is not applied
            // again.
            var folderEntry = await _registryPersistence.LoadFirstByBackendIdAsync(folderId, cToken);
            if (folderEntry != null)
            {
                _logger.Warn($"Will not add folder {folderEntry.LogName} as it already exists in the registry.");
                return;
            }

            // The folder is fetched with the default fields plus the collection field, then
            // created or connected with the parent entry's local Id.
            var folder = await _folderRestClient.GetFolderAsync(userId, folderId, FolderFields.GetDefaultWith(FolderOptionalFields.Collection), cToken);
            folderEntry = await _folderSyncResource.CreateOrConnectFolderAsync(folder, parentEntry.Id, cToken);

            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(folderEntry, entry));
        }

        /// <summary>
        /// Picks the lookup from the parent value. Example: parent "none" with collection "c1"
        /// loads the Collection entry "c1", while parent "f7" loads folder "f7" and ignores the
        /// collection.
        /// </summary>
        private Task<RegistryEntry?> GetParentEntryAsync(string? parent, string? collection, CancellationToken cToken)
        {
            if (parent == null || parent == "none")
            {
                return _registryPersistence.LoadFirstByBackendIdAsync(collection, RegistryType.Collection, cToken);
            }

            return _registryPersistence.LoadFolderByIdAsync(parent, cToken);
        }
    }
}
