/*
 * Sends a local document rename to the backend. After the lock check, untracked entries are handed
 * to the Create endpoint. Otherwise the new FileName is sent, and the version the backend returns
 * is saved through ConcludeDocumentRenameAsync. That method clears the Rename flag, persists name
 * and version, and checks placeholder integrity. A NotFound response deletes the local file
 * instead. A NameUnchanged response concludes with the entry's existing version.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Exceptions;
using log4net;
using System;
using TorneTor.CloudFilterAPI.Placeholders.Pinning;
using TorneTor.Resource.Revert;

namespace TorneTor.Service.Upload.Endpoints
{
    internal sealed class DocumentRenamedEndpoint : UpstreamEndpoint
    {
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IFileSystemResource _fileSystemResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IFilePinResource _filePinResource;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DocumentRenamedEndpoint));

        public DocumentRenamedEndpoint(DocumentRevertRenameResource revertRenameResource, IDocumentRestClient documentRestClient, IFileSystemResource fileSystemResource, Ninject.Syntax.IResolutionRoot resolutionRoot, IPlaceholderIntegrityResource placeholderIntegrityResource, IFilePinResource filePinResource)
            : base(RegistryType.Document, RegistryChangeType.Rename, revertRenameResource, resolutionRoot)
        {
            _documentRestClient = documentRestClient;
            _fileSystemResource = fileSystemResource;
            _placeholderIntegrityResource = placeholderIntegrityResource;
            _filePinResource = filePinResource;
        }

        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // The lock check happens before the try block, so its TemporaryException is not caught
            // by the handlers below.
            if (TestFileLock.IsEntryLockedForDelete(entry))
                throw new TemporaryException($"Cannot perform changes on document {entry.LogName} as it is currently in use.");

            try
            {
                if (!entry.HasBackendConnection)
                {
                    _logger.Debug($"Entry {entry.LogName} is not tracked and cannot be renamed remotely. Will treat it as creation instead.");
                    // The entry is rerouted without concluding, so the Rename flag is not cleared
                    // on this path.
                    await RerouteEntryToEndpointOfType(entry, RegistryChangeType.Create, cToken);
                    return;
                }

                // The backend's response carries the document's new version, which replaces the
                // local one.
                var response = await _documentRestClient.RenameDocumentAsync(entry.UserId, entry.BackendId, entry.FileName, cToken);
                await ConcludeDocumentRenameAsync(entry, response.Version, cToken);
                // The parent-pin check runs only after a successful rename, not on the
                // NameUnchanged path.
                await _filePinResource.CheckParentPinnedAndPinAsync(entry, cToken);
            }
            catch (NotFoundException ex)
            {
                _logger.Warn($"Document {entry.LogName} no longer exists in the backend. Will delete locally.", ex);
                // The file is deleted locally without clearing the Rename flag here.
                await _fileSystemResource.DeleteFileAsync(entry, cToken);
            }
            catch (NameUnchangedException ex)
            {
                _logger.Debug($"Document {entry.LogName} already has the requested name. Will ignore rename.", ex);
                // The name already matches, so the flag is cleared and the unchanged version is
                // stored.
                await ConcludeDocumentRenameAsync(entry, entry.Version, cToken);
            }
        }

        private async Task ConcludeDocumentRenameAsync(RegistryEntry entry, long newVersion, CancellationToken cToken)
        {
            // Version must be set first, because ConcludeChangeInRegistryAsync persists
            // entry.Version.
            entry.Version = newVersion;
            await ConcludeChangeInRegistryAsync(entry, cToken);
            await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
        }

        public override Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Clears only the Rename flag and persists the name and version together.
            entry.ChangeType = entry.ChangeType & ~RegistryChangeType.Rename;
            return DbExecutor.ExecuteAsync<IRegistryPersistence>((registryPersistence, token) => registryPersistence.MarkAsRenamedAsync(entry.EntityId, entry.FileName, entry.Version, token), cToken);
        }
    }
}
