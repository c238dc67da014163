using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Revert;
using log4net;
using Ninject.Syntax;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Upload.Endpoints
{
    /// <summary>
    /// Handles folders moved locally. The server's API cannot move a folder, so a tracked folder is
    /// moved back to its previous parent; an untracked one is handled as a creation at its new
    /// location.
    /// </summary>
    internal sealed class FolderMovedEndpoint : UpstreamEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FolderMovedEndpoint));

        public FolderMovedEndpoint(IFolderRevertMoveResource folderRevertMove, IResolutionRoot resolutionRoot)
            : base(RegistryType.Folder, RegistryChangeType.Moved, folderRevertMove, resolutionRoot)
        {
        }

        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            if (!entry.HasBackendConnection)
            {
                _logger.Debug("Entry " + entry.LogName + " is not tracked. Will treat it as creation at moved location instead.");
                await RerouteEntryToEndpointOfType(entry, RegistryChangeType.Create, cToken);
                return;
            }

            _logger.Warn("Moving a folder is not supported on " + entry.LogName + ". The move will be reverted.");
            // The revert moves the folder back and records it as moved in the registry.
            await RevertChangeAsync(entry, cToken);
            await ConcludeChangeInRegistryAsync(entry, cToken);
        }
    }
}
