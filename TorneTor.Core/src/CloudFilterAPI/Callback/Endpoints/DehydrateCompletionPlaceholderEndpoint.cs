/*
 * Handles the dehydrate-completion notification by writing a debug log entry with the path and
 * completion reason; it produces no acknowledgement.
 */
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;
using TorneTor.Utils;
using static Vanara.PInvoke.CldApi;



namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    class DehydrateCompletionPlaceholderEndpoint : CloudFilterInfoCallbackEndpoint
    {
        protected override Task InvokeEndpointAsync(CancellationToken cToken)
        {
            Logger.Debug($"OnDehydrate completion {Obfuscator.Path(FullPath)} {Context.CallbackParams.DehydrateCompletion.Reason}");
            return Task.CompletedTask;
        }
    }
}
