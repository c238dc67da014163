/*
 * Clears the local lock status of a document when a remote lock is removed. Only events whose lock
 * action is "create-new-version" are handled. The document must be synced and locally marked as
 * locked, either by the user or by someone else. It must also differ from the remote lock state as
 * reported by the lock resource. Auto-locking on the file's path is then paused, the entry is set
 * to unlocked and a sync event is raised.
 */
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-lock-removed")]
    public sealed class DocumentUnlockedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentUnlockedEndpoint));

        private readonly IRegistryPersistence _registryPersistence;
        private readonly IDocumentStatusResource _documentStatusResource;
        private readonly IAutoLockService _autoLockService;
        private readonly ILockResource _lockResource;

        public DocumentUnlockedEndpoint(IRegistryPersistence registryPersistence, IDocumentStatusResource documentStatusResource, IAutoLockService autoLockService, ILockResource lockResource)
        {
            _registryPersistence = registryPersistence;
            _documentStatusResource = documentStatusResource;
            _autoLockService = autoLockService;
            _lockResource = lockResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            var lockAction = entry.GetStringDetail("lock");

            // Any other lock action, including a missing one, returns before the registry is
            // touched.
            if (lockAction != "create-new-version")
                return;

            var registry = await _registryPersistence.LoadFirstByBackendIdAsync(documentId, RegistryType.Document, cToken);
            if (registry is null)
            {
                _logger.Debug($"Ignoring lock removal as document with Id '{documentId}' is not synced.");
                return;
            }

            // An entry carrying neither locked flag has nothing to clear locally, so the remote
            // query below is avoided.
            if (!registry.IsStatusLockedByOther && !registry.IsStatusLockedOwned)
            {
                _logger.Debug($"Ignoring lock removal as document {registry.LogName} is not locked.");
                return;
            }

            // When the remote lock state already matches the entry, the event is treated as stale
            // and nothing is changed.
            if (await _lockResource.IsRemoteDocumentLockStateMatchingEntryAsync(registry, cToken))
            {
                _logger.Debug($"Ignoring lock removal as {registry.LogName} local lock state (LockedOwned: {registry.IsStatusLockedOwned} LockedOther: {registry.IsStatusLockedByOther}) is matching the remote lock state.");
                return;
            }

            _logger.Debug($"Removing lock from {registry.LogName}");

            // The pause is applied to the entry's file path before the unlocked status is written.
            _autoLockService.PauseAutoLockOnPath(registry.FilePath);
            await _documentStatusResource.SetDocumentStatusUnlockedAsync(registry, cToken);

            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(registry, entry));
        }
    }
}
