/*
 * Handles a cancel-fetch-placeholders callback for a directory. It logs the requesting process,
 * the directory, the cancel flags and the request, then asks the injected background fetcher to
 * cancel the fetch. The fetcher receives the directory's internal relative path, which
 * DataPathUtils derives from FullPath, and the method returns a completed task without waiting on
 * anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem;
using TorneTor.FileSystem.Fetch;
using TorneTor.Resource;
using TorneTor.Utils;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;


namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    class CancelFetchPlaceholdersEndpoint : CloudFilterInfoCallbackEndpoint
    {
        private readonly ICloudViewRegistryBackgroundFetcher _cloudViewBackgroundFetcher;

        public CancelFetchPlaceholdersEndpoint(ICloudViewRegistryBackgroundFetcher cloudViewBackgroundFetcher)
        {
            _cloudViewBackgroundFetcher = cloudViewBackgroundFetcher;
        }
        protected override Task InvokeEndpointAsync(CancellationToken cToken)
        {
            Logger.Info($"OnCancelFetchPlaceholders by \"{ProcessInfo.ImagePath}\"(\"{ProcessInfo.CommandLine}\") ProcID: {ProcessInfo.ProcessId} Directory: \"{Obfuscator.Path(FullPath)}\" (Reason: {Context.CallbackParams.Cancel.Flags}) {Context.CallbackInfo.DescribeRequest()}");
            _cloudViewBackgroundFetcher.CancelFetch(DataPathUtils.GetInternalRelativePath(FullPath));
            return Task.CompletedTask;
        }
    }
}
