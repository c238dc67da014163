/*
 * Records each placeholder open in the shared handles resource, passing the opened path and the
 * opening process's image path, then completes at once.
 */
using TorneTor.Resource;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    internal class OpenPlaceholderEndpoint : CloudFilterInfoCallbackEndpoint
    {
        private readonly IOpenPlaceholderHandlesResource _openHandlesResource;

        public OpenPlaceholderEndpoint(IOpenPlaceholderHandlesResource openHandlesResource)
        {
            _openHandlesResource = openHandlesResource;
        }

        protected override Task InvokeEndpointAsync(CancellationToken cToken)
        {
            _openHandlesResource.OnOpenPlaceholder(FullPath, ProcessInfo.ImagePath);
            return Task.CompletedTask;
        }
    }
}
