/*
 * Pushes a local folder rename to the backend. An entry with no backend connection is rerouted to
 * the Create change type instead of being renamed. For a tracked folder, the folder is renamed on
 * the server to the entry's FileName first. Only then is the Rename flag cleared and the new name
 * stored, after which placeholder integrity is checked. A name conflict or an invalid name reverts
 * the local rename. A folder that is missing on the server is deleted locally.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using TorneTor.Resource.Revert;
using TorneTor.Rest.Clients.Folders;
using TorneTor.Rest.Exceptions;
using TorneTor.Utils;
using log4net;
using Ninject.Syntax;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Upload.Endpoints
{
    internal sealed class FolderRenamedEndpoint : UpstreamEndpoint
    {
        private readonly IFileSystemResource  _fileSystemResource;
        private readonly IPlaceholderIntegrityResource _placeholderIntegrityResource;
        private readonly IFolderRestClient                _folderRestClient;
        private readonly ILog                             _logger = LogManager.GetLogger(typeof(FolderRenamedEndpoint));

        public FolderRenamedEndpoint(FolderRevertRenameResource folderRevertRename, IResolutionRoot resolutionRoot, IFileSystemResource fileSystemResource,
                                        IPlaceholderIntegrityResource placeholderResource, IFolderRestClient folderRestClient)
            : base(RegistryType.Folder, RegistryChangeType.Rename, folderRevertRename, resolutionRoot)
        {
            _fileSystemResource          = fileSystemResource;
            _placeholderIntegrityResource = placeholderResource;
            _folderRestClient               = folderRestClient;
        }

        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            if (entry.HasBackendConnection == false)
            {
                _logger.Debug("Entry " + entry.LogName + " is not tracked. Will treat it as creation at moved location instead.");
                // Rewrites the stored change type from Rename to Create, since a folder unknown to
                // the server has nothing to rename.
                await RerouteEntryToEndpointOfType(entry, RegistryChangeType.Create, cToken);
                return;
            }

            try
            {
                // If this throws, ConcludeChangeInRegistryAsync is skipped, so the registry keeps
                // the Rename flag unless a catch below changes the entry.
                await _folderRestClient.RenameFolderAsync(entry.UserId, entry.BackendId, entry.FileName, cToken);

                await ConcludeChangeInRegistryAsync(entry, cToken);

                // Runs only after both the remote rename and the registry update have succeeded.
                await _placeholderIntegrityResource.CheckPlaceholderIntegrityAsync(entry, cToken);
            }
            catch (FolderAlreadyExistsException)
            {
                _logger.Error("Unable to rename folder " + entry.LogName + ". Folder with given name already exists!");
                await RevertChangeAsync(entry, cToken);
            }
            catch (InvalidFolderNameException)
            {
                _logger.ErrorFormat("Invalid folder name '{0}'.", Obfuscator.Path(entry.FileName));
                await RevertChangeAsync(entry, cToken);
            }
            catch (NotFoundException)
            {
                _logger.Warn("Folder " + entry.LogName + " no longer exists remotely and will be deleted.");
                // The server no longer has the folder, so the local copy is removed to match it.
                await _fileSystemResource.DeleteFolderAsync(entry, cToken);
            }
        }

        /// <summary>
        /// Overrides the base conclusion: rather than UpdateChangeTypeByIdAsync keyed by Id, it
        /// calls MarkAsRenamedAsync keyed by EntityId with the new FileName.
        /// </summary>
        public override Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Clears only the Rename bit, so any other change flags on the in-memory entry
            // survive.
            entry.ChangeType &= ~RegistryChangeType.Rename;

            return DbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token) => persistence.MarkAsRenamedAsync(entry.EntityId, entry.FileName, 0, token), cToken);
        }
    }
}
