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
    /// Handles folders created locally. The server's API has no folder creation, so the creation
    /// is reverted: the folder is marked as failed to create, and entries moved into it are moved
    /// back.
    /// </summary>
    internal sealed class FolderCreatedEndpoint : UpstreamEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FolderCreatedEndpoint));

        public FolderCreatedEndpoint(FolderRevertCreateResource folderRevertCreate, IResolutionRoot resolutionRoot)
            : base(RegistryType.Folder, RegistryChangeType.Create, folderRevertCreate, resolutionRoot)
        {
        }

        public override async Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            _logger.Warn("Creating a folder is not supported on " + entry.LogName + ". The creation will be reverted.");
            await RevertChangeAsync(entry, cToken);
            // Concluded after the revert, so a revert that fails temporarily leaves the change
            // pending for the next pass.
            await ConcludeChangeInRegistryAsync(entry, cToken);
        }
    }
}
