/*
 * Uploads a local file to the backend and records the outcome in the registry. UploadDocumentAsync
 * links the caller's token with a per-transfer cancellation context and then takes one of two
 * paths. Without a backend ID, the file is uploaded as a new document into its parent folder, or
 * into its collection when the parent is not a folder. With a backend ID, a new version is
 * uploaded unless the SHA-1 checksum matches the stored one. Both upload paths end in
 * ConcludeUploadAsync, which writes the backend ID, checksum and version, clears change flags,
 * sets the upload status and file metadata, and refreshes the shell status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Service.Status;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using Microsoft.Data.Sqlite;
using Ninject;

namespace TorneTor.Service.Transfer
{
    public class FileUploader : IFileUploader
    {
        /// <summary>
        /// Version recorded for a freshly created document; a new version instead takes its number
        /// from the upload response.
        /// </summary>
        private const int INITIAL_DOCUMENT_VERSION = 1;

        private readonly Rest.Clients.Documents.IDocumentsRestClient _documentsRestClient;
        private readonly Rest.Clients.Documents.IDocumentRestClient _documentRestClient;
        private readonly IHashingUtils _hashingUtils;
        private readonly IRegistryPersistence _registryPersistence;
        private readonly ISyncCustomShellStatusService _syncCustomShellStatusService;
        private readonly IFolderRestClient _folderRestClient;
        private readonly IDbExecutor _dbExecutor;

        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(FileUploader));

        [Inject]
        public FileUploader(IDocumentRestClient documentRestClient, IDocumentsRestClient documentsRestClient, IRegistryPersistence registryPersistence,
            ISyncCustomShellStatusService syncCustomShellStatusService, IFolderRestClient folderRestClient, IDbExecutor dbExecutor, IHashingUtils hashingUtils)
        {
            _documentsRestClient = documentsRestClient;
            _documentRestClient = documentRestClient;
            _registryPersistence = registryPersistence;
            _syncCustomShellStatusService = syncCustomShellStatusService;
            _folderRestClient = folderRestClient;
            _dbExecutor = dbExecutor;
            _hashingUtils = hashingUtils;
        }

        /// <summary>
        /// The linked source is cancelled when either the caller's token or the transfer's own
        /// cancellation context is cancelled. Both are disposed when this method returns.
        /// </summary>
        public async Task UploadDocumentAsync(FileTransferContext context, CancellationToken cToken)
        {
            using TaskManagementUtil.SyncCancellationContext cancellationContext = TaskManagementUtil.CreateCancellationContext(context.RegistryId, context.UserId, FileTransferDirection.UP);
            using CancellationTokenSource combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, cancellationContext.Token);

            // A null BackendId means the file was never connected to a backend document, so it
            // goes through the new-document path.
            if (context.BackendId == null)
            {
                await UploadNewDocumentAsync(context, combinedTokenSource.Token);
            }
            else
            {
                await UploadNewVersionAsync(context, combinedTokenSource.Token);
            }
        }

        private async Task UploadNewVersionAsync(FileTransferContext context, CancellationToken cToken)
        {
            string path = DataPathUtils.GetFullPath(context.FilePath);
            string checksum = await GetChecksumAsync(path, cToken);
            // The current SHA-1 is compared case-insensitively with the checksum from the last
            // sync. On a match, only the Create and CHANGED change flags are cleared and nothing
            // is sent.
            if (string.Equals(checksum, context.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                _logger.InfoFormat("Not uploading document '{0}' ('{1}') again as it has no local changes.", Obfuscator.Path(context.FileName), context.RegistryId);
                await _registryPersistence.UpdateChangeTypeByIdAsync(context.RegistryId, RegistryChangeType.Create | RegistryChangeType.CHANGED, RegistryChangeType.NONE, cToken);
                return;
            }

            try
            {
                NewVersionUploadResponse response = await UploadNewVersionInCancellationContextAsync(context, cToken, path);

                await ConcludeUploadAsync(context, checksum, context.BackendId, response.Version, cToken);
            }
            catch (NotFoundException)
            {
                // This can happen if the document was deleted remotely, but we did not receive the timeline entry yet
                // or in case the document was deleted and a new one with the same name uploaded since our last sync.
                _logger.WarnFormat("Cannot upload new version for document '{0}' as it cannot be found. Will re-try as new document.", context.BackendId);

                // Clearing the backend ID and checksum and setting version 0 turns the entry back
                // into a new document. After the rethrow ends this attempt, a later upload takes
                // the UploadNewDocumentAsync path.
                await DisconnectDocumentFromBackendAsync(context, cToken);
                throw;
            }
        }

        /// <summary>
        /// Cancellation while hashing surfaces as FileTransferCanceledException, the same type the
        /// upload helpers throw for a cancelled transfer.
        /// </summary>
        private async Task<string> GetChecksumAsync(string path, CancellationToken token)
        {
            try
            {
                return await _hashingUtils.CalculateSha1HashAsync(path, token);
            }
            catch (OperationCanceledException)
            {
                throw new FileTransferCanceledException();
            }
        }

        private async Task<NewVersionUploadResponse> UploadNewVersionInCancellationContextAsync(FileTransferContext context, CancellationToken cToken,
            string path)
        {
            // Two failures are mapped to FileTransferCanceledException: a WebException whose
            // message contains "canceled", and any RestClientException raised after the token was
            // cancelled. Other errors pass through unchanged.
            try
            {
                _logger.Debug($"Uploading new version of document '{context.BackendId}' from '{Obfuscator.Path(path)}'");
                return await _documentRestClient.UploadNewVersionAsync(context.UserId, context.BackendId, context.FileName, path, cToken);
            }
            catch (WebException webEx) when (webEx.Message?.Contains("canceled") ?? false)
            {
                throw new FileTransferCanceledException();
            }
            catch (RestClientException) when (cToken.IsCancellationRequested)
            {
                throw new FileTransferCanceledException();
            }
        }

        private async Task UploadNewDocumentAsync(FileTransferContext context, CancellationToken cToken)
        {
            string path = DataPathUtils.GetFullPath(context.FilePath);

            string checksum = await GetChecksumAsync(path, cToken);
            string folder = await GetFolderAsync(context, cToken);
            // A folder parent wins. When GetFolderAsync returns a folder backend ID, the
            // collection argument becomes null, so the upload targets only the folder. When folder
            // is null, context.Collection is used instead.
            string collection = folder != null ? null : context.Collection;

            UploadDocumentResponse response = await UploadNewDocumentInCancellationContextAsync(context, cToken, path, collection, folder);

            // Only the registry write is guarded, because the document is already on the backend.
            // If no conflicting document row is found, the second conclusion is skipped and
            // processing continues with the folder error handling.
            try
            {
                await ConcludeUploadAsync(context, checksum, response.Id, INITIAL_DOCUMENT_VERSION, cToken);
            }
            catch (SqliteException e) when (e.ErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT) // the entry could not be updated, because there is already an entity with the same new backend ID.
            {
                if (await RemoveOtherEntityAddedByTimelineAsync(response, cToken))
                {
                    // As we deleted the entry added by the timeline, the current sync can carry on. Update again.
                    await ConcludeUploadAsync(context, checksum, response.Id, INITIAL_DOCUMENT_VERSION, cToken);
                }
            }

            // Runs after the conclusion because MarkFailedEntriesAsMovedAsync finds the document
            // entries by the new backend ID.
            await HandleAddToFolderErrorsAsync(context.UserId, response, cToken);
        }

        /// <summary>
        /// Looks up a Document entity that already holds the new backend ID and deletes it by
        /// entity ID. The result tells the caller whether retrying the conclusion can succeed.
        /// </summary>
        private async Task<bool> RemoveOtherEntityAddedByTimelineAsync(UploadDocumentResponse response, CancellationToken cToken)
        {
            // File was sent and meanwhile written to the collection's timeline. The collection was already updated
            // in the registry with status "Added", so that the cleanup occurs. Therefore we need to remove that entry.
            string otherEntityId = await _registryPersistence.GetEntityIdForBackendIdAsync(response.Id, [RegistryType.Document], cToken);
            if (otherEntityId != null)
            {
                // Deleting the timeline-added duplicate's row frees the backend ID for this entry.
                await _registryPersistence.DeleteByEntityIdAsync(otherEntityId, cToken);
                return true;
            }
            return false;
        }

        private Task<string> GetFolderAsync(FileTransferContext context, CancellationToken cToken)
            => GetFolderIdAsync(context.Parent, cToken);

        private async Task<UploadDocumentResponse> UploadNewDocumentInCancellationContextAsync(FileTransferContext context, CancellationToken cToken,
            string path, string collection, string folder)
        {
            try
            {
                _logger.Debug($"Uploading new document '{Obfuscator.Path(path)}' to " +
                    (folder != null ? $"folder '{folder}'" : $"collection '{collection}'"));
                return await _documentsRestClient.UploadDocumentAsync(context.UserId, context.FileName, path, context.VersionDate, collection, folder, cToken);
            }
            catch (WebException webEx) when (webEx.Message?.Contains("canceled") ?? false)
            {
                throw new FileTransferCanceledException();
            }
            catch (RestClientException) when (cToken.IsCancellationRequested)
            {
                throw new FileTransferCanceledException();
            }
        }

        private Task HandleAddToFolderErrorsAsync(string userId, UploadDocumentResponse response, CancellationToken cToken)
        {
            // Only responses flagged HasFailedFolders lead to any registry change.
            if (response.HasFailedFolders)
            {
                return MarkFailedEntriesAsMovedAsync(userId, _registryPersistence, response.Id, response.UploadActions.AddToFolder.Failed, cToken);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// For each folder the backend refused, finds this document's registry entry under that
        /// folder and rewrites it. If the folder no longer exists remotely, the entry's checksum is
        /// cleared. Otherwise it is flagged Moved, with PrevCollectionId set to its current
        /// collection. Missing folder or document entries are logged and skipped. Each entry is
        /// saved on its own, so an exception partway leaves the earlier entries updated.
        /// </summary>
        private async Task MarkFailedEntriesAsMovedAsync(string userId, IRegistryPersistence registryPersistence, string backendId, List<string> failedFolderIds,
            CancellationToken cToken)
        {
            _logger.Debug($"Document '{backendId}' could not be added to folder(s) '{string.Join(",", failedFolderIds)}'");
            foreach (var folderId in failedFolderIds)
            {
                RegistryEntry parentFolder = await registryPersistence.LoadFirstByBackendIdAsync(folderId, RegistryType.Folder, cToken);
                if (parentFolder == null)
                {
                    _logger.Debug($"Folder '{folderId}', which the document could not be added to, was not found in the registry. Cannot handle folder add failure.");
                    continue;
                }

                // Matching on both backend ID and parent registry ID picks the entry under this
                // folder rather than another entry with the same backend ID.
                RegistryEntry documentEntry = await registryPersistence.LoadByBackendIdAndParentIdAsync(backendId, parentFolder.Id, cToken);
                if (documentEntry == null)
                {
                    _logger.Debug($"Document '{backendId}' in folder '{parentFolder.LogName}' was not found in the registry. Cannot handle folder add failure.");
                    continue;
                }

                if (!await TestFolderStillExistsRemotely(userId, folderId, cToken))
                {
                    _logger.Debug($"Folder '{folderId}', which the document could not be added to, no longer exists in the backend. Cannot handle folder add failure.");

                    // Set it to new, so that it the document can be uploaded again in a later sync.
                    documentEntry.Checksum = null;
                }
                else
                {
                    // In this case the document really needs to be handled as moved, as the move action exists in the timeline.
                    documentEntry.PrevCollectionId = documentEntry.CollectionId;
                    documentEntry.ChangeType |= RegistryChangeType.Moved;
                }

                await registryPersistence.UpdateEntryAsync(documentEntry, cToken);
            }
        }

        /// <summary>
        /// Two separate transactions run here: ConnectDocumentToBackendAsync, then the status
        /// update below. Worked case: the file was uploaded with checksum A and edited during the
        /// transfer so it now hashes to B. Since A differs from B, only METADATA and Create are
        /// cleared, and CHANGED stays set for the next sync.
        /// </summary>
        private async Task ConcludeUploadAsync(FileTransferContext context, string checksum, string backendId, long version, CancellationToken cToken)
        {
            await ConnectDocumentToBackendAsync(context, backendId, checksum, version, cToken);

            // The file might have been changed in the native file system after being sent, skip Modified flag in that case (but update status flags)
            string path = DataPathUtils.GetFullPath(context.FilePath);
            RegistryChangeType changesToRemove = RegistryChangeType.METADATA | RegistryChangeType.Create;
            if (checksum == await _hashingUtils.CalculateSha1HashAsync(path, cToken))
                changesToRemove |= RegistryChangeType.CHANGED;

            await _dbExecutor.TransactionalAsync<IRegistryPersistence>(
                (persistence, token) => ConcludeUploadAsync(persistence, context, changesToRemove, token), cToken);
        }

        private async Task ConcludeUploadAsync(IRegistryPersistence registryPersistence, FileTransferContext context, RegistryChangeType changeTypesToRemove,
            CancellationToken cToken)
        {
            await registryPersistence.UpdateChangeTypeByIdAsync(context.RegistryId, changeTypesToRemove, RegistryChangeType.NONE, cToken);
            RegistryEntry collection = await registryPersistence.LoadCollectionByBackendIdAsync(context.Collection, cToken);
            // An upload into a collection whose entry is archived also gets ARCHIVED. A missing or
            // unarchived collection entry adds nothing (0).
            RegistryStatus additionalAddStatus = (collection?.IsStatusArchived ?? false) ? RegistryStatus.ARCHIVED : 0;
            string path = DataPathUtils.GetFullPath(context.FilePath);
            FileInfo fileInfo = new FileInfo(path);

            // Clears the upload-failed state flags and sets the uploaded ones in one call, so a
            // successful retry leaves no failure mark.
            await registryPersistence.UpdateStatusByIdAsync(context.RegistryId, RegistryStatus.UploadFailedState,
                RegistryStatus.UploadedState | additionalAddStatus, cToken);
            // Timestamps and length are read from disk after the upload and stored as the entry's
            // metadata.
            await registryPersistence.UpdateMetadataAsync(context.RegistryId, fileInfo.LastWriteTimeUtc, fileInfo.CreationTimeUtc, fileInfo.Length, cToken);
            _syncCustomShellStatusService.UpdateSyncStatusById(context.RegistryId, nameof(ConcludeUploadAsync));
        }

        private Task ConnectDocumentToBackendAsync(FileTransferContext context, string backendId, string checksum, long version, CancellationToken cToken)
        {
            // Writing the backend ID, checksum and version and clearing Create share one
            // transaction, so both changes are committed together.
            return _dbExecutor.TransactionalAsync<IRegistryPersistence>(async (persistence, token) =>
            {
                await persistence.UpdateEntryByIdAsync(context.RegistryId, backendId, checksum, version, token);
                await persistence.UpdateChangeTypeByIdAsync(context.RegistryId, RegistryChangeType.Create, RegistryChangeType.NONE, token);
            }, cToken);
        }

        private Task<int> DisconnectDocumentFromBackendAsync(FileTransferContext context, CancellationToken cToken)
            => _registryPersistence.UpdateEntryByIdAsync(context.RegistryId, null, null, 0, cToken);

        /// <summary>
        /// Returns the parent's backend ID only when the parent entry exists and is a folder. Any
        /// other parent gives null, which sends the upload to the collection.
        /// </summary>
        private async Task<string> GetFolderIdAsync(string parentId, CancellationToken cToken)
        {
            RegistryEntry parent = await _registryPersistence.LoadByIdAsync(parentId, cToken);
            return (parent is not null && parent.FileType.IsFolder()) ? parent.BackendId : null;
        }

        /// <summary>
        /// Probes the folder by requesting only its ID field. A NotFoundException means the folder
        /// is gone, while any other error propagates.
        /// </summary>
        private async Task<bool> TestFolderStillExistsRemotely(string userId, string folderId, CancellationToken cToken)
        {
            try
            {
                await _folderRestClient.GetFolderAsync(userId, folderId, FolderFields.ID, cToken);
                return true;
            }
            catch (NotFoundException)
            {
                return false;
            }
        }
    }
}
