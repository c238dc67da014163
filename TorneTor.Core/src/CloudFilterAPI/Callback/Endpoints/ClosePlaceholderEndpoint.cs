/*
 * Forwards a close-placeholder callback to the injected open-handles resource, passing the
 * placeholder's full path and the closing process's image path. It then returns a completed task;
 * any bookkeeping is left to that resource.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem;
using TorneTor.Resource;
using TorneTor.Utils;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;


namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    class ClosePlaceholderEndpoint : CloudFilterInfoCallbackEndpoint
    {
        private readonly IOpenPlaceholderHandlesResource _openHandlesResource;

        public ClosePlaceholderEndpoint(IOpenPlaceholderHandlesResource openHandlesResource)
        {
            _openHandlesResource = openHandlesResource;
        }

        protected override Task InvokeEndpointAsync(CancellationToken cToken)
        {
            _openHandlesResource.OnClosePlaceholder(FullPath, ProcessInfo.ImagePath);
            return Task.CompletedTask;
        }
    }
}
