/*
 * Handles a timeline event reporting a deleted document by removing every local registry copy of
 * it. All entries of type Document with the event's backend id are loaded; if there are none,
 * nothing is done. For trash events, the server is asked for metadata first, and deletion goes
 * ahead only if that request throws NotFoundException. Locks on all copies and on their
 * name-conflicting siblings are checked before the first file is touched, so a lock aborts the
 * event with a TemporaryException before any change is made. Each copy is then deleted in its own
 * transaction, which also refreshes shell status and de-uniquifies a conflicting sibling.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using Ninject;

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-deleted")]
    public sealed class DocumentDeletedEndpoint : TimelineEventEndpoint
    {
        private readonly IDbExecutor _dbExecutor;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly IFileUtils _fileUtils;
        private readonly IRegistryPersistenceResource _registryPersistenceResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentDeletedEndpoint));

        public DocumentDeletedEndpoint(
            IDbExecutor dbExecutor,
            IFileSystemResource fileSystemResource,
            IDocumentRestClient documentRestClient,
            ISyncCustomShellStatusService syncCustomShellStatusService,
            IFileUtils fileUtils,
            IRegistryPersistenceResource registryPersistenceResource)
        {
            _dbExecutor = dbExecutor;
            _fileSystemResource = fileSystemResource;
            _documentRestClient = documentRestClient;
            _syncCustomShellStatusService = syncCustomShellStatusService;
            _fileUtils = fileUtils;
            _registryPersistenceResource = registryPersistenceResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");

            // The executor supplies the persistence instance to the lambda; filtering by
            // RegistryType.Document keeps entries of other registry types out of the result.
            IEnumerable<RegistryEntry> entries = await _dbExecutor.InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>(
                (p, token) => p.LoadByBackendIdAsync(documentId, RegistryType.Document, token), cToken);
            if (!entries.Any())
            {
                _logger.DebugFormat("Not deleting document '{0}' as it is not synced.", documentId);
                return;
            }

            // Only the exact string "true" counts; any other value, including null, goes straight
            // to deletion.
            if (entry.GetStringDetailOrNull("trash") == "true")
            {
                try
                {
                    // Any exception other than NotFoundException propagates, so nothing is deleted
                    // when the metadata request fails in another way.
                    await _documentRestClient.GetDocumentMetadataAsync<DocumentBasicMetadata>(userId, documentId, cToken);
                    // If 'GetDocumentMetadataAsync' succeeds this means the document still exists. In
                    // this case we don't need to delete it.
                    return;
                }
                catch (NotFoundException)
                {
                    // Only delete local file if it does not exists remotely anymore
                }
            }

            await DeleteDocumentsAsync(entries, cToken);

            // Sync events are raised for every loaded entry, including those skipped below because
            // they were moved locally or no longer exist on disk.
            foreach (RegistryEntry document in entries)
            {
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(document, entry));
            }
        }

        /// <summary>
        /// Lock checks for all entries and their siblings come first because the deletions that
        /// follow are not undone as a group: once one entry's transaction commits, a later failure
        /// leaves it deleted.
        /// </summary>
        private async Task DeleteDocumentsAsync(IEnumerable<RegistryEntry> entries, CancellationToken cToken)
        {
            // Documents must be deleted in order.
            // Therefore, checking if any document is locked in first place.
            if (await OpLockCollection.IsAnyLockedForDeleteAsync(entries, cToken))
            {
                throw new TemporaryException("Cannot process document deletion because one or more local documents are currently locked.");
            }

            // Building the sibling map before the loop means sibling locks are also checked before
            // any delete.
            Dictionary<string, RegistryEntry> conflictPartnerMatches = await GetConflictPartnersForEntriesAndThrowIfLockedAsync(entries, cToken);

            foreach (RegistryEntry registryEntry in entries)
            {
                // A locally moved copy is kept; the remote delete does not remove it.
                if ((registryEntry.ChangeType & RegistryChangeType.Moved) == RegistryChangeType.Moved)
                {
                    _logger.Debug("Document " + registryEntry.LogName + " was moved locally but deleted remotely.");
                    continue;
                }

                // The registry path is resolved to a full path; a file already gone from disk is
                // skipped without touching the registry.
                var fullFilePath = DataPathUtils.GetFullPath(registryEntry.FilePath);
                if (!_fileUtils.PathExists(fullFilePath))
                {
                    _logger.DebugFormat("Document " + Obfuscator.Path(fullFilePath) + " no longer exists locally. Ignoring event...");
                    continue;
                }

                // The parent id is read before the delete and passed to the shell status refresh
                // for that parent.
                string parentId = registryEntry.ParentId;

                // The file deletion, the shell status refresh and the sibling de-uniquify for one
                // entry share one transaction, separate from the other entries.
                await _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
                {
                    await _fileSystemResource.DeleteFileAsync(persistence, registryEntry, token);
                    _logger.DebugFormat("Deleted file {0}.", registryEntry.LogName);

                    _syncCustomShellStatusService.UpdateSyncStatusById(
                        parentId, nameof(DeleteDocumentsAsync));

                    // When this entry had a name-conflicting sibling, that sibling is
                    // de-uniquified in the same transaction, once this entry no longer conflicts
                    // with it.
                    if (conflictPartnerMatches.TryGetValue(registryEntry.Id, out RegistryEntry siblingEntry))
                    {
                        await _registryPersistenceResource.DeUniquifyEntryAsync(persistence, siblingEntry, token);
                    }
                }, cToken);
            }
        }


        /// <summary>
        /// For each entry, looks up a sibling whose name conflicts with it and throws
        /// TemporaryException if that sibling is locked. It then maps the entry Id to the sibling;
        /// entries without a sibling get no key.
        /// </summary>
        private async Task<Dictionary<string, RegistryEntry>> GetConflictPartnersForEntriesAndThrowIfLockedAsync(IEnumerable<RegistryEntry> entries, CancellationToken cToken)
        {
            Dictionary<string, RegistryEntry> conflictPartnerMatches = new Dictionary<string, RegistryEntry>();

            foreach (RegistryEntry registryEntry in entries)
            {
                RegistryEntry namingConflictingSiblingEntry = await _dbExecutor.InvokeAsync<IRegistryPersistence, RegistryEntry>(
                    (p, token) => _registryPersistenceResource.FindNameConflictingSiblingEntryAsync(p, registryEntry, token), cToken);

                if (TestFileLock.IsEntryLockedForMoveOrRename(namingConflictingSiblingEntry))
                {
                    throw new TemporaryException($"Deletion of entry {registryEntry.LogName} would resolve naming conflict with " +
                                                 $"sibling {namingConflictingSiblingEntry.LogName} but the sibling is locked.");
                }

                if (namingConflictingSiblingEntry != null)
                {
                    // Dictionary.Add throws if two loaded entries share an Id.
                    conflictPartnerMatches.Add(registryEntry.Id, namingConflictingSiblingEntry);
                }
            }

            return conflictPartnerMatches;
        }
    }
}
