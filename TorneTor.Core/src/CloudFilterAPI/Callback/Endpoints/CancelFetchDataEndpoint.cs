/*
 * Handles the cancel-fetch-data callback by logging only: the requesting process's image path,
 * command line and id, the target path, the cancel flags and the request description. It then
 * returns a completed task.
 */
using TorneTor.FileSystem;
using TorneTor.Resource;
using TorneTor.Utils;
using Vanara.InteropServices;
using Vanara.PInvoke;
using System;
using System.Threading;
using System.Threading.Tasks;
using static Vanara.PInvoke.CldApi;


namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    public class CancelFetchDataEndpoint : CloudFilterInfoCallbackEndpoint
    {
        protected override Task InvokeEndpointAsync(CancellationToken cToken)
        {
            Logger.Info($"OnCancelFetchData by \"{ProcessInfo.ImagePath}\"(\"{ProcessInfo.CommandLine}\") ProcID: {ProcessInfo.ProcessId} Path: \"{Obfuscator.Path(FullPath)}\" (Reason: {Context.CallbackParams.Cancel.Flags}) {Context.CallbackInfo.DescribeRequest()}");
            return Task.CompletedTask;
        }
    }
}
