/*
 * Mirrors a remote "lock added" timeline event onto the local registry entry of a synced document,
 * either as a lock the current user owns or as a lock held by someone else. ProcessEventAsync only
 * acts on the "create-new-version" lock kind. It loads the document's registry entry and stops
 * when the lock resource reports that the local and remote lock states already agree. It then
 * chooses a handler by comparing the event creator with the current user. Each handler skips
 * entries that already carry its lock status; otherwise it writes the status through the document
 * status resource and raises a sync event.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils.SyncEvents;
using log4net;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-lock-added")]
    public sealed class DocumentLockedEndpoint : TimelineEventEndpoint
    {
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentLockedEndpoint));
        private readonly IDocumentStatusResource _documentStatusResource;
        private readonly ILockResource _lockResource;

        public DocumentLockedEndpoint(
            IRegistryPersistence registryPersistence,
            IDocumentStatusResource documentStatusResource,
            ILockResource lockResource)
        {
            _registryPersistence = registryPersistence;
            _documentStatusResource = documentStatusResource;
            _lockResource = lockResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");
            string lockState = entry.GetStringDetail("lock");

            // Any other lock value returns without reading or changing the registry.
            if (lockState != "create-new-version")
            {
                return;
            }

            // The lookup is limited to document entries, and a null result means the document is
            // not synced locally.
            var registry = await _registryPersistence.LoadFirstByBackendIdAsync(documentId, RegistryType.Document, cToken);

            if (registry == null)
            {
                _logger.Debug("Ignoring lock appliance as document with Id '" + documentId + "' is not synced.");
                return;
            }

            // This stops the status from being rewritten when the local owned/other flags already
            // match the remote lock.
            if (await _lockResource.IsRemoteDocumentLockStateMatchingEntryAsync(registry, cToken))
            {
                _logger.Debug($"Ignoring lock appliance as {registry.LogName} local lock state (LockedOwned: {registry.IsStatusLockedOwned} LockedOther: {registry.IsStatusLockedByOther}) is matching the remote lock state.");
                return;
            }

            // Ownership depends only on who created the event: the current user gets an owned
            // lock, and any other creator produces a lock held by another user.
            if (entry.Creator == userId)
            {
                await HandleOwnedLockCreatedAsync(registry, entry, cToken);
                return;
            }

            await HandleNotOwnedLockCreatedAsync(registry, entry, cToken);
        }

        /// <summary>
        /// Applies an owned lock unless the entry already has one; the second check keeps a
        /// repeated event from writing the status and notifying twice.
        /// </summary>
        private async Task HandleOwnedLockCreatedAsync(RegistryEntry registry, TimelineEntry entry, CancellationToken cToken)
        {
            if (registry.IsStatusLockedOwned)
            {
                _logger.Debug("Not locking " + registry.LogName + " (owned) again. Already locked.");
                return;
            }

            _logger.Debug("Applying owned lock on " + registry.LogName);

            await _documentStatusResource.SetDocumentStatusLockedOwnedAsync(registry, false, cToken);
            // The notification runs only after the status has been written, and the
            // null-conditional invoke skips it when no handler is attached.
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(registry, entry));
        }

        /// <summary>
        /// Counterpart of the owned handler for locks held by another user, with the same
        /// skip-if-already-set rule.
        /// </summary>
        private async Task HandleNotOwnedLockCreatedAsync(RegistryEntry registry, TimelineEntry entry, CancellationToken cToken)
        {
            if (registry.IsStatusLockedByOther)
            {
                _logger.Debug("Not locking " + registry.LogName + " (not owned) again. Already locked.");
                return;
            }

            _logger.Debug("Applying not owned lock on " + registry.LogName);

            await _documentStatusResource.SetDocumentStatusLockedNotOwnedAsync(registry, cToken);
            Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(registry, entry));
        }
    }
}
