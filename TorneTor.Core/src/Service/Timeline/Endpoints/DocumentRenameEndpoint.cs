/*
 * Applies a remote document rename to every local file registered for that document. The handler
 * looks up the document's registry entries and stops if there are none. It then fetches the
 * document's basic metadata once and derives a cleaned name from it. A name that is too long
 * cancels the whole event. Otherwise each entry that still exists on disk and whose stored file
 * name differs gets its metadata updated, a placeholder integrity check and a sync-event
 * notification.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;

#nullable enable

namespace TorneTor.Service.Timeline.Endpoints
{
    [TimelineEndpoint("document-renamed")]
    public sealed class DocumentRenameEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentRenameEndpoint));

        private readonly IRegistryPersistence _registryPersistence;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;

        public DocumentRenameEndpoint(IRegistryPersistence registryPersistence, IFileSystemResource fileSystemResource, IDocumentRestClient documentRestClient, IPlaceholderIntegrityResource placeholderIntegrityResource)
        {
            _registryPersistence = registryPersistence;
            _fileSystemResource = fileSystemResource;
            _documentRestClient = documentRestClient;
            _placeholderIntegrityResource = placeholderIntegrityResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");

            // All Document-type entries for the backend id are materialised into a list, because
            // one backend document can map to several local files and each one is handled in the
            // loop below.
            var localEntries = (await _registryPersistence.LoadByBackendIdAsync(documentId, RegistryType.Document, cToken)).ToList();

            if (localEntries.Count == 0)
            {
                _logger.Debug($"Not renaming document '{documentId}' as the document is not synced.");
                return;
            }

            // The metadata request is made only after at least one local entry exists, and its
            // result is shared by every entry in the loop.
            var documentMetadata = await _documentRestClient.GetDocumentMetadataAsync<DocumentBasicMetadata>(userId, documentId, cToken);
            var name = FileNameUtils.CleanName(documentMetadata);

            // The length check runs once on the cleaned name, so an over-long name skips every
            // local copy rather than just one of them.
            if (FileNameUtils.NameTooLong(name))
            {
                _logger.Warn($"Not renaming document '{documentId}' to '{Obfuscator.Path(name)}' as the new name is too long.");
                return;
            }

            foreach (var localDocument in localEntries)
            {
                // An entry the registry still lists but that is missing on disk is only logged and
                // skipped; the loop goes on with the remaining entries.
                if (localDocument.ExistsInFileSystem == false)
                {
                    _logger.Debug($"Will ignore rename event for {localDocument.LogName} as it could not be found locally. It might have been renamed locally in the meantime.");
                }
                else if (ShouldRename(localDocument, documentMetadata) == false)
                {
                    _logger.Debug($"Won't rename {localDocument.LogName} as it already matches its backend name.");
                }
                else
                {
                    // The metadata update runs first, then the integrity check on the same entry,
                    // then a notification. The notification is not awaited and is skipped when no
                    // handler is attached.
                    await _fileSystemResource.UpdateMetadataAsync(documentMetadata, localDocument, cToken);
                    await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(localDocument, cToken);
                    Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(localDocument, entry));
                }
            }
        }

        /// <summary>
        /// Cleans the remote name again for each entry and compares it with the stored FileName
        /// using C# string inequality, which is ordinal and case-sensitive. A local 'report.docx'
        /// against a remote 'Report.docx' counts as different, so it is renamed.
        /// </summary>
        private static bool ShouldRename(RegistryEntry localDocument, DocumentBasicMetadata remoteMetadata)
        {
            var name = FileNameUtils.CleanName(remoteMetadata);
            return name != localDocument.FileName;
        }
    }
}
