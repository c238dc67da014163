/*
 * Brings local copies of a document up to date when the server reports a new version, a revert or
 * a deleted version. The handler loads the document's registry entries and fetches its full
 * metadata. It then reloads the entries and keeps those whose version differs or that are not
 * hydrated, leaving out any that are being uploaded. If any kept file is locked for writing, the
 * event fails with a temporary error. Otherwise each entry is processed in turn. A hydrated file
 * is skipped if it is a resolved conflict and becomes a conflict if it has local changes;
 * otherwise it is checked for disk space, given new metadata and queued for download. A
 * placeholder gets new metadata, size and timestamps instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Common.Utils;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using Vanara.PInvoke;

namespace TorneTor.Service.Timeline.Endpoints
{
    /// <summary>
    /// All three event types go through the same path: the remote metadata decides the target
    /// version, whatever kind of change was reported.
    /// </summary>
    [TimelineEndpoint("document-new-version-uploaded", "document-reverted", "document-version-deleted")]
    public sealed class DocumentVersionChangedEndpoint : TimelineEventEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentVersionChangedEndpoint));

        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly IFileTransferService _fileTransferService;
        private readonly IConflictCreator _conflictCreator;
        private readonly IPlaceholderInfoStoreResource _placeholderInfoStore;
        private readonly IDiskSpaceResource _diskSpaceResource;

        public DocumentVersionChangedEndpoint(IPlaceholderIntegrityResource placeholderIntegrityResource, IRegistryPersistence registryPersistence, IFileSystemResource fileSystemResource,
            IDocumentRestClient documentRestClient, ISyncCustomShellStatusService syncCustomShellStatusService, IFileTransferService fileTransferService, IConflictCreator conflictCreator,
            IPlaceholderInfoStoreResource placeholderInfoStore, IDiskSpaceResource diskSpaceResource)
        {
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _registryPersistence = registryPersistence;
            _fileSystemResource = fileSystemResource;
            _documentRestClient = documentRestClient;
            _syncCustomShellStatusService = syncCustomShellStatusService;
            _fileTransferService = fileTransferService;
            _conflictCreator = conflictCreator;
            _placeholderInfoStore = placeholderInfoStore;
            _diskSpaceResource = diskSpaceResource;
        }

        public override async Task ProcessEventAsync(TimelineEntry entry, string userId, CancellationToken cToken)
        {
            var documentId = entry.GetStringDetail("document-id");

            var localEntries = (await _registryPersistence.LoadByBackendIdAsync(documentId, RegistryType.Document, cToken)).ToList();
            // With no local entries, the method returns before the metadata request is made.
            if (localEntries.Count == 0)
            {
                _logger.Debug($"No local files found for document '{documentId}'. Won't update.");
                return;
            }

            var documentMetadata = await _documentRestClient.GetDocumentMetadataAsync<DocumentFullMetadata>(userId, documentId, cToken);
            _logger.Debug($"New version '{documentMetadata.Version}' available for document '{documentMetadata.Id}'");

            // The entries are reloaded after the awaited metadata request, so the filter works on
            // registry state read after the network call rather than before it.
            localEntries = (await _registryPersistence.LoadByBackendIdAsync(documentId, RegistryType.Document, cToken)).ToList();
            var entriesNeedUpdating = FilterEntriesNeedUpdating(localEntries, documentMetadata);

            if (entriesNeedUpdating.Count == 0)
            {
                _logger.Debug($"None of the local files for document '{documentId}' need updating to version '{documentMetadata.Version}'. Won't download new version.");
                return;
            }

            // The lock check covers every selected entry before any work starts, so one
            // write-locked file stops the whole event and no entry is updated.
            if (entriesNeedUpdating.Any(TestFileLock.IsEntryLockedForWrite))
            {
                throw new TemporaryException("Cannot update local documents to new version as one or more files are locked.");
            }

            foreach (var localDocument in entriesNeedUpdating)
            {
                // This can take a few seconds per document if we end up hydrating a lot of them.
                cToken.ThrowIfCancellationRequested();

                await DownloadUpdatedDocumentAsync(localDocument, documentMetadata, cToken);
                // The notification is raised after every call, including calls that return early
                // because of a resolved or newly created conflict.
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTimelineEvent(localDocument, entry));
            }
        }

        /// <summary>
        /// Keeps the entries that need the new version and are not being uploaded. Entries that are
        /// up to date or mid-upload are only logged.
        /// </summary>
        private List<RegistryEntry> FilterEntriesNeedUpdating(IEnumerable<RegistryEntry> allEntries, DocumentBasicMetadata documentMetadata)
        {
            var entriesNeedUpdating = new List<RegistryEntry>();
            foreach (var entry in allEntries)
            {
                if (ShouldDownloadNewVersion(entry, documentMetadata) == false)
                {
                    _logger.Info($"Document '{Obfuscator.Path(entry.FilePath)}' is already on version '{entry.Version}'. Won't update.");
                }
                else if (_fileTransferService.IsTransferring(entry.Id, FileTransferDirection.UP))
                {
                    _logger.Info($"Document {entry.LogName} is currently being uploaded. Won't update to new version.");
                }
                else
                {
                    entriesNeedUpdating.Add(entry);
                }
            }

            return entriesNeedUpdating;
        }

        /// <summary>
        /// Example: remote version 5 against a hydrated local version 5 gives false, but the same
        /// version on a non-hydrated entry gives true, so placeholders always pass this test.
        /// </summary>
        private bool ShouldDownloadNewVersion(RegistryEntry localDocument, DocumentBasicMetadata documentMetadata)
        {
            return documentMetadata.Version != localDocument.Version || !localDocument.IsHydrated;
        }

        /// <summary>
        /// Dispatches on hydration state. The shell status is refreshed only on the download and
        /// placeholder paths, because the two conflict branches return before the last line.
        /// </summary>
        private async Task DownloadUpdatedDocumentAsync(RegistryEntry documentRegistry, IDocumentBasicMetadata documentMetadata, CancellationToken cToken)
        {
            // A hydration in progress raises a temporary error, which stops this entry and the
            // remaining entries of the loop.
            if (_placeholderInfoStore.IsHydrating(documentRegistry))
            {
                throw new TemporaryException($"Cannot update {documentRegistry.LogName} as it is currently being hydrated.");
            }

            if (documentRegistry.IsHydrated)
            {
                // A resolved conflict is left untouched: its local content takes precedence over
                // the new remote version.
                if (documentRegistry.IsResolvedConflict)
                {
                    _logger.Debug($"Entry {documentRegistry.LogName} is marked as a locally resolved conflict. Ignoring new remote version {documentMetadata.Version} as it will be overwritten by the local changes.");
                    return;
                }
                else
                {
                    // A local conflict is turned into a conflict and the method returns, so no
                    // metadata update or download happens for this entry.
                    var hasLocalConflict = await _conflictCreator.HasLocalConflictAsync(documentRegistry, cToken);
                    if (hasLocalConflict)
                    {
                        await _conflictCreator.CreateOrUpdateConflictAsync(documentRegistry, cToken);
                        return;
                    }

                    // The disk-space check runs before the metadata update, so a shortage error
                    // leaves the entry's metadata unchanged.
                    await CheckDiskSpaceLimitationsAsync(documentRegistry, documentMetadata, cToken);

                    _logger.DebugFormat("Downloading new version {0} for document {1} in collection '{2}'", documentMetadata.Version, documentRegistry.LogName, documentRegistry.CollectionId);

                    // The metadata is updated before the download is queued.
                    await _fileSystemResource.UpdateMetadataAsync(documentMetadata, documentRegistry, cToken);
                    await DownloadDocumentFromServer(documentRegistry, cToken);
                }
            }
            else if (!documentRegistry.IsHydrated)
            {
                // A placeholder gets only its metadata updated, its size included, so that its
                // content, fetched when it is next hydrated, is the whole new version.
                _logger.DebugFormat("Updating meta-data for new version {0} on not hydrated document '{1}' ({2}) in collection {3}", documentMetadata.Version, Obfuscator.Path(documentRegistry.FilePath), documentRegistry.BackendId, documentRegistry.CollectionId);
                await _fileSystemResource.UpdateMetadataAsync(documentMetadata, documentRegistry, cToken);
                // The placeholder is given the new size, CreationTime from UploadDate, and
                // LastWriteTime and ChangeTime from VersionDate, with no update flags.
                Placeholder.FromEntry(documentRegistry.GetFullPath()).Update(documentMetadata.Size, new Kernel32.FILE_BASIC_INFO
                {
                    CreationTime = documentMetadata.UploadDate.SafeToFileTime(),
                    LastWriteTime = documentMetadata.VersionDate.SafeToFileTime(),
                    ChangeTime = documentMetadata.VersionDate.SafeToFileTime()
                }, CldApi.CF_UPDATE_FLAGS.CF_UPDATE_FLAG_NONE);
                // The integrity check runs only on the placeholder path; the download path leaves
                // it out.
                await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(documentRegistry, cToken);
            }

            // The status is refreshed by entry id, with the method name passed as the second
            // argument.
            _syncCustomShellStatusService.UpdateSyncStatusById(documentRegistry.Id, nameof(DownloadUpdatedDocumentAsync));
        }

        /// <summary>
        /// Hands the entry id to the file transfer service's download queue and returns that task.
        /// </summary>
        private Task DownloadDocumentFromServer(RegistryEntry entry, CancellationToken cToken)
        {
            return _fileTransferService.QueueDownloadAsync(entry.Id, cToken);
        }

        /// <summary>
        /// Checks free space only when the new version is larger than the stored file size.
        /// </summary>
        private async Task CheckDiskSpaceLimitationsAsync(RegistryEntry entry, IDocumentBasicMetadata document, CancellationToken cToken)
        {
            // Since the full metadata may have changed from the point we first hydrated the files.
            var oldSize = entry.FileSize;
            var newSize = document.Size;

            // Only do the check for updates that increase the space.
            if (oldSize >= newSize)
            {
                return;
            }

            // Example: a stored FileSize of 1,000 and a new Size of 1,500 give a diff of 500,
            // which is checked at the entry's full data path; a new Size of 800 returns early.
            var diff = newSize - oldSize;

            // Throws exception if there is not enough space.
            await _diskSpaceResource.ThrowIfOutOfDiskSpaceAsync(DataPathUtils.GetFullPath(entry), diff, cToken);
        }
    }
}
