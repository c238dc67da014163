/*
 * Serves the Windows Cloud Filter transfer-data callback by streaming the requested byte range of
 * a placeholder from the backend into the file. ShouldInvokeEndpoint runs first: it rejects the
 * call when offline and stores the placeholder identity that InvokeEndpointAsync then uses to load
 * the registry entry. InvokeEndpointAsync marks the entry as hydrating. ProcessFetchDataAsync
 * raises sync events, turns download exceptions into cloud-file NT status results, and
 * recalculates the checksum. DoDownloadDataAsync copies the stream in buffer-sized blocks to
 * ExecuteCfOperation and reports progress. When the backend length differs from the request, it
 * restarts hydration with the backend size.
 */
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Exceptions;
using TorneTor.FileSystem.Resources;
using TorneTor.Localization.Features.CFCallbacks;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource;
using TorneTor.Resource.Documents;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Rest.Exceptions;
using TorneTor.Service;
using TorneTor.Utils;
using TorneTor.Utils.SyncEvents;
using log4net;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vanara.Extensions;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Common.Utils;

namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    /// <summary>
    /// May perform multiple callbacks (recommended by MSDN to respect the buffer size)
    /// </summary>
    public class FetchDataEndpoint : CloudFilterResultCallbackEndpoint<CF_OPERATION_PARAMETERS.TRANSFERDATA>
    {
        /// <summary>
        /// Both the read buffer size and the largest block handed to Windows in a single transfer
        /// operation.
        /// </summary>
        private const int DEFAULT_COPY_BUFFER_SIZE = 81920; // 80 KiB
        private readonly IDbExecutor _dbExecutor;
        private readonly IDocumentRestClient _documentRestClient;
        private readonly IDocumentSyncResource _documentSyncResource;
        private readonly IConnectivityTracker _connectivityTracker;
        private readonly IPlaceholderInfoStoreResource _placeholderInfoStore;
        private readonly IDiskSpaceResource _diskSpaceResource;
        private readonly IFileSizeLimitResource _fileSizeLimitResource;
        private readonly IHydrationWarningResource _hydrationWarningResource;

        /// <summary>
        /// Set only by ShouldInvokeEndpoint; InvokeEndpointAsync dereferences it with the
        /// null-forgiving operator, so it depends on the pre-check having run and succeeded first.
        /// </summary>
        private string? _placeholderIdentity;

        protected override int EndpointTimeoutSeconds => -1; // Disable timeout, we support time-consuming hydration tasks

        public FetchDataEndpoint(IDbExecutor dbExecutor, IDocumentRestClient documentRestClient, IDocumentSyncResource documentSyncResource, IConnectivityTracker connectivityTracker, IPlaceholderInfoStoreResource placeholderInfoStore, IDiskSpaceResource diskSpaceResource, IFileSizeLimitResource fileSizeLimitResource, IHydrationWarningResource hydrationWarningResource) : base(CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA)
        {
            _dbExecutor = dbExecutor;
            _documentRestClient = documentRestClient;
            _documentSyncResource = documentSyncResource;
            _connectivityTracker = connectivityTracker;
            _placeholderInfoStore = placeholderInfoStore;
            _diskSpaceResource = diskSpaceResource;
            _fileSizeLimitResource = fileSizeLimitResource;
            _hydrationWarningResource = hydrationWarningResource;
        }

        /// <summary>
        /// Both checks must pass before any work starts; each failure yields an error result and
        /// returns false so the endpoint body is skipped.
        /// </summary>
        protected override bool ShouldInvokeEndpoint(out OpResult preCheckOpResult)
        {
            // Checked before reading the identity, so an offline request fails with a network
            // status even if the placeholder identity is also broken.
            if (!_connectivityTracker.IsConnectedToBackend)
            {
                Logger.Debug($"Fetching data for '{Obfuscator.Path(FullPath)}' failed. No network connection.");
                preCheckOpResult = ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE, $"Fetching data for '{FullPath}' failed. No network connection.");
                return false;
            }

            // Reads the identity bytes stored with the placeholder from the callback info; a null
            // result means the placeholder carries no usable identity, which is reported as
            // corrupt metadata.
            _placeholderIdentity = Placeholder.IdentityFromPointer(Context.CallbackInfo.FileIdentity, Context.CallbackInfo.FileIdentityLength);
            if (_placeholderIdentity == null)
            {
                Logger.Error($"Placeholder is missing file identity for path \"{Obfuscator.Path(FullPath)}\"");
                preCheckOpResult = ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_METADATA_CORRUPT, $"Placeholder is missing file identity for path \"{FullPath}\"");
                return false;
            }

            preCheckOpResult = OpResult.NoResult;
            return true;
        }

        protected override async Task<OpResult> InvokeEndpointAsync(CancellationToken cToken)
        {
            var fetchData = Context.CallbackParams.FetchData;
            Logger.Info($"OnFetchData by \"{ProcessInfo.ImagePath}\"(\"{ProcessInfo.CommandLine}\") Flags: {fetchData.Flags} LastDehydrationReason: {fetchData.LastDehydrationReason} LastDehydrationTime: {(fetchData.LastDehydrationTime > 0 ? DateTime.FromFileTime(fetchData.LastDehydrationTime).ToString() : "None")} RequiredLength: {fetchData.RequiredLength} RequiredOffset: {fetchData.RequiredFileOffset} OptionalLength: {fetchData.OptionalLength} OptionalOffset: {fetchData.OptionalFileOffset} ProcID: {ProcessInfo.ProcessId} Session: {ProcessInfo.SessionId} Path: \"{Obfuscator.Path(FullPath)}\" {CFHelper.DescribeRequest(Context.CallbackInfo)}");

            // Looks the placeholder up in the registry by the identity stored during the
            // pre-check; without an entry there is no backend document to download.
            var entry = await _dbExecutor.InvokeAsync((IRegistryPersistence persistence, CancellationToken token) => persistence.LoadByIdAsync(_placeholderIdentity!, token), cToken);
            if (entry == null)
            {
                Logger.Error($"No database entry found for identity '{_placeholderIdentity}' on path \"{Obfuscator.Path(FullPath)}\"");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_METADATA_CORRUPT, $"No database entry found for path \"{FullPath}\"");
            }

            var entryId = entry.Id;
            // Registered before the try so that the finally below removes it on every exit:
            // success, error result, or an exception such as cancellation.
            _placeholderInfoStore.AddHydrating(entryId);
            try
            {
                var result = await ProcessFetchDataAsync(entry, cToken);
                // Errors are passed straight back, so the FINISHED sync event and completion log
                // only happen when no error was set.
                if (result.Error.HasValue)
                {
                    return result;
                }

                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTransfer(
                    entry, FileTransferDirection.DOWN, FileTransferStatus.FINISHED));
                Logger.Info($"Fetch data callback completed for {entry.LogName}");
                return OpResult.NoResult;
            }
            finally
            {
                _placeholderInfoStore.RemoveHydrating(entryId);
            }
        }

        /// <summary>
        /// Handles downloading the file from the backend and recalculating the checksum. Allows an abort when something goes wrong
        /// </summary>
        /// <param name="entry">The entry ot be downloaded</param>
        /// <param name="cToken">Stop when cancelling this</param>
        /// <returns>An op result containing result details. Use <see cref="OpResult.Error"/> to determine if an error occured.</returns>
        private async Task<OpResult> ProcessFetchDataAsync(RegistryEntry entry, CancellationToken cToken)
        {
            try
            {
                // The RUNNING event is raised before the download starts; the matching FINISHED
                // event is raised by InvokeEndpointAsync after this method returns without error.
                Notifications.SyncEventOccurredAsync?.Invoke(SyncEvent.FromTransfer(
                    entry, FileTransferDirection.DOWN, FileTransferStatus.RUNNING));
                var result = await DoDownloadDataAsync(entry, cToken);
                // A download that did not succeed returns its own result here, which skips the
                // checksum step below.
                if (!result.Success) { return result.Result; }
            }
            catch (NotFoundException)
            {
                Logger.Error($"Failed to download placeholder data for {entry.LogName} because the document could not be found.");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_INVALID_REQUEST, $"Fetch data for {entry.LogName} failed because the file does not exist.");
            }
            catch (UnauthorizedException)
            {
                Logger.Error($"Failed to download placeholder data for {entry.LogName} because we received an unauthorized exception.");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_AUTHENTICATION_FAILED, $"Fetch data for {entry.LogName} failed because authorization failed.");
            }
            catch (InsufficientDiskSpaceException ex)
            {
                Logger.Warn($"Failed to download placeholder data for {entry.LogName}: {ex.Message}");
                await _hydrationWarningResource.WarnIfNotPinningAsync(entry, FetchDataCallbackMessages.InsufficientDiskSpaceWarningTitle, string.Format(
                    FetchDataCallbackMessages.InsufficientDiskSpaceWarningMessage,
                    ex.Drive,                                         // {0} Path/drive letter
                    StringUtils.GetReadableFileSize(ex.BytesRequested),  // {1} Requested data
                    StringUtils.GetReadableFileSize(ex.BytesAvailable),  // {2} Current available space
                    StringUtils.GetReadableFileSize(ex.MinimalSpaceThreshold) // {3} Min space
                    ), cToken);
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_INSUFFICIENT_RESOURCES, $"Fetch data for {entry.LogName} failed. Not enough disk space.", OpErrorCodes.INSUFFICIENT_DISK_SPACE);
            }
            catch (DiskSpaceQuotaExceededException ex)
            {
                Logger.Warn($"Failed to download placeholder data for {entry.LogName}: {ex.Message}");
                // The third format value is quota minus bytes used, e.g. a 10 GiB quota with 9 GiB
                // used gives 1 GiB.
                await _hydrationWarningResource.WarnIfNotPinningAsync(entry, FetchDataCallbackMessages.DiskSpaceQuotaExceededWarningTitle, string.Format(
                    FetchDataCallbackMessages.DiskSpaceQuotaExceededWarningMessage,
                    StringUtils.GetReadableFileSize(ex.BytesRequested),                             // {0} Requested data
                    StringUtils.GetReadableFileSize(ex.DiskSpaceQuota),                             // {1} Available space
                    StringUtils.GetReadableFileSize(ex.DiskSpaceQuota - ex.TotalBytesUsed)         // {2} Disk space used
                    ), cToken);
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_INSUFFICIENT_RESOURCES, $"Fetch data for {entry.LogName} failed. Disk quota exceeded.", OpErrorCodes.DISK_QUOTA_EXCEEDED);
            }
            catch (FileSizeLimitExceededException ex)
            {
                Logger.Warn($"Fetch data cannot be performed. Required bytes {ex.BytesRequested}B exceeds the specified file size limit of {ex.FileSizeLimit}B @ {entry.LogName}.");

                await _hydrationWarningResource.WarnFileTooLargeIfNotPinningAsync(entry, ex, cToken);
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_INSUFFICIENT_RESOURCES, $"Fetch data for {entry.LogName} failed: Required bytes {ex.BytesRequested}B exceeds the specified file size limit" +
                    $" of {ex.FileSizeLimit}B.");
            }
            catch (RestClientException ex)
            {
                Logger.Error($"Failed to download placeholder data for {entry.LogName} due to a request exception ({ex.GetType().Name}): {ex.Message}");
                // Only errors classified as connection failures flip the tracker to disconnected,
                // which makes the next callback fail fast in ShouldInvokeEndpoint.
                if (ExceptionUtils.IsConnectionError(ex))
                {
                    _connectivityTracker.SetDisconnected();
                }
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_NETWORK_UNAVAILABLE, $"Fetch data for {entry.LogName} failed due to a network error.");
            }
            catch (OperationCanceledException)
            {
                Logger.Warn($"Download placeholder data for {entry.LogName} has been cancelled.");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to download placeholder data for {entry.LogName} due to an unexpected exception ({ex.GetType().Name}): {ex.Message}");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL, $"Fetch data for {entry.LogName} failed due to an unexpected error.");
            }

            // Uses only the required length, not the optional extra bytes that DoDownloadDataAsync
            // may also have fetched.
            var newSize = Context.CallbackParams.FetchData.RequiredLength;
            // A false return is treated as the file being held open by another process, so the
            // callback fails with an in-use status.
            if (!await _documentSyncResource.MarkDocumentAsHydratedAndRecalculateChecksumAsync(FullPath, entry.Id, newSize, cToken))
            {
                Logger.Error($"Fetch placeholder data for {entry.LogName} failed: Could not create checksum because the file is likely in use.");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_IN_USE, $"Fetch data for {entry.LogName} failed: Could not create checksum because the file is likely in use.");
            }

            return OpResult.NoResult;
        }

        /// <summary>
        /// Echoes the required offset and length from the callback with the given status, so a
        /// completion status covers exactly the range Windows asked for.
        /// </summary>
        protected override CF_OPERATION_PARAMETERS.TRANSFERDATA? GetParamInstanceWithStatus(NTStatus completionStatus)
        {
            return new CF_OPERATION_PARAMETERS.TRANSFERDATA
            {
                CompletionStatus = completionStatus,
                Offset = Context.CallbackParams.FetchData.RequiredFileOffset,
                Length = Context.CallbackParams.FetchData.RequiredLength
            };
        }


        /// <summary>
        /// FetchPlaceholders callback is configured to break up downloads into smaller byte ranges.
        /// When we get a call, we provide only the bytes being requested and not whole file.
        /// This way we don't have to download files that user is never going to use.
        /// 
        /// As per official documentation:
        /// https://docs.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfexecute#remarks
        /// 
        /// Make sure that the total bytes of all the callbacks arrive within the 60 second.
        /// Also, do not exceed CF_EXECUTE_MAX_TRANSFER_LENGTH_IN_BYTES bytes per callback.
        /// 
        /// If you violate CF_EXECUTE_MAX_TRANSFER_LENGTH_IN_BYTES requirement you would get
        /// an ArgumentException, but not (!) beyond a certain buffer size:
        /// STATUS_INSUFFICIENT_RESOURCES (0xC000009A)
        ///     Windows was unable to allocate a required system resource.
        ///        If a callback returns this error code the CfExecute call.
        ///        also returns STATUS_INSUFFICIENT_RESOURCES.
        /// </summary>
        private async Task<DownloadOpResult> DoDownloadDataAsync(RegistryEntry entry, CancellationToken cToken)
        {
            var fetchDataStartTime = Stopwatch.GetTimestamp();

            long offset = Context.CallbackParams.FetchData.RequiredFileOffset;
            // Optional bytes are fetched too when Windows offers them; a negative optional length
            // counts as zero. For example, required 4,096 with optional 8,192 gives 12,288, and
            // required 4,096 with optional -1 gives 4,096.
            long requiredLength = Context.CallbackParams.FetchData.RequiredLength + Math.Max(0, Context.CallbackParams.FetchData.OptionalLength); // optimization. Allow to download extra data

            using DownloadRequest downloadRequest = await _documentRestClient.DownloadDocumentAsync(entry.UserId, entry.BackendId, offset: offset, cToken);
            // The download request may take a while to open, so cancellation is checked again
            // before any validation or transfer.
            cToken.ThrowIfCancellationRequested();
            // The backend length from this offset must equal the requested length. For example, if
            // 5,000 bytes are indicated against 4,096 requested, hydration is restarted with a
            // file size of 5,000 and nothing is transferred.
            if (downloadRequest.ContentLength != requiredLength)
            {
                Logger.Warn($"Fetch data cannot be performed. Indicated data length ({downloadRequest.ContentLength}B) in the backend for document '{entry.BackendId}' does not" +
                    $" match the length of the placeholder ({requiredLength}B) @ {entry.LogName}.");
                return new DownloadOpResult(Success: false, Result: RestartHydrationWithNewFileSize(downloadRequest.ContentLength));
            }

            // Validate file size
            await _diskSpaceResource.ThrowIfOutOfDiskSpaceAsync(FullPath, requiredLength, cToken);
            _fileSizeLimitResource.ThrowIfExceedsFileSizeLimit(requiredLength);

            var totalCount = 0L;
            // Built once and reused for every block, since only the parameters change between
            // transfers.
            var opInfo = CFHelper.MakeOpInfo(CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA, Context.CallbackInfo);
            var buffer = new byte[DEFAULT_COPY_BUFFER_SIZE];

            // Each outer pass fills the buffer, then hands that block to Windows in one transfer
            // and moves offset forward by the same amount. For example, 200,000 required bytes go
            // out as blocks of 81,920, 81,920 and 36,160. The loop ends once totalCount reaches
            // requiredLength, when disposal stops it, or when the stream ends early.
            while (totalCount < requiredLength && !_disposed)
            {
                cToken.ThrowIfCancellationRequested();
                var totalCountLoop = 0;
                // Each read asks for at most the space left in the buffer. Once the buffer is
                // full, or the stream is exhausted, the next read asks for or returns zero bytes
                // and the count check below ends the block. Small requests end the same way after
                // their bytes are read.
                while (!_disposed && (totalCountLoop < DEFAULT_COPY_BUFFER_SIZE || totalCountLoop < requiredLength)) // finish the loop if buffer is full except on small files
                {
                    cToken.ThrowIfCancellationRequested();
                    // Example: with 1,000 required bytes the first read asks for min(81,920,
                    // 1,000) = 1,000, and the next asks for min(80,920, 0) = 0, which yields 0 and
                    // ends the block.
                    var bytesToRead = (int)Math.Min(buffer.Length - totalCountLoop, requiredLength - totalCountLoop);
                    int count = await downloadRequest.DataStream.ReadAsync(buffer, totalCountLoop, bytesToRead, cToken); // totalCountLoop = startIndex in buffer
                    totalCountLoop += count;
                    if (count == 0) // no data to read, break loop
                    {
                        break;
                    }
                }

                // Added before the disposal check and progress report, so the progress call below
                // already counts the block about to be sent.
                totalCount += totalCountLoop;
                if (_disposed)
                {
                    break;
                }

                // An empty block while bytes are still due means the stream ended before
                // requiredLength was reached; reporting this avoids looping forever with no data.
                if (totalCountLoop == 0)
                {
                    Logger.Error($"Fetch placeholder data for {entry.LogName} failed: stream ended after {totalCount}B of {requiredLength}B.");
                    return new DownloadOpResult(Success: false, Result: ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL, $"Fetch data for {entry.LogName} failed: data stream ended early."));
                }

                cToken.ThrowIfCancellationRequested();
                // The buffer is pinned so its address stays fixed while Windows reads from it; the
                // pin is released at the end of each pass because the using declaration is scoped
                // to the loop body.
                using var pinnedBuffer = new PinnedObject(buffer);

                var transferData = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.TRANSFERDATA
                {
                    Buffer = pinnedBuffer,
                    Offset = offset,
                    Length = totalCountLoop
                });

                // Reports total versus completed bytes for this transfer key before the block is
                // executed; a failed report aborts the download like a failed transfer.
                var progressResult = CfReportProviderProgress(Context.CallbackInfo.ConnectionKey, Context.CallbackInfo.TransferKey, requiredLength, totalCount);
                if (progressResult.Failed)
                {
                    return HandleTransferFailureHResult(progressResult, entry);
                }

                var transferResult = ExecuteCfOperation(opInfo, ref transferData);
                if (transferResult.Failed)
                {
                    return HandleTransferFailureHResult(transferResult, entry);
                }

                // Advanced only after Windows accepted the block, so the next block is written
                // directly after the last byte actually transferred.
                offset += totalCountLoop;

            }

            // Disposal ends the download without an error status; the success flag is false, so
            // the caller skips the checksum step.
            if (_disposed)
            {
                Logger.Warn($"Fetch placeholder data for {entry.LogName} has been aborted because the endpoint was disposed.");
                return new DownloadOpResult(Success: false, Result: OpResult.NoResult);
            }

            Logger.Info($"Download data completed for {entry.LogName} ({totalCount}B/{requiredLength}B fetched) Took: {Stopwatch.GetElapsedTime(fetchDataStartTime).TotalMilliseconds}ms.");
            return new DownloadOpResult(Success: true, Result: OpResult.NoResult);
        }

        private OpResult RestartHydrationWithNewFileSize(long newFileSize)
        {
            // Restart-hydration tells Windows to start this fetch again with new metadata, here
            // only the corrected file size taken from the backend.
            CF_OPERATION_INFO opInfo = CFHelper.MakeOpInfo(CF_OPERATION_TYPE.CF_OPERATION_TYPE_RESTART_HYDRATION, Context.CallbackInfo);

            CF_FS_METADATA newMetadata = new CF_FS_METADATA
            {
                FileSize = newFileSize
                // All other fields are minimal and we only want to adjust the file size
            };

            using SafeHGlobalHandle metadataPtr = newMetadata.MarshalToPtr<CF_FS_METADATA>(Marshal.AllocHGlobal, out int _);
            CF_OPERATION_PARAMETERS opParams = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.RESTARTHYDRATION
            {
                FsMetadata = metadataPtr
            });

            var restartResult = ExecuteCfOperation(opInfo, ref opParams);
            // If the restart is refused, the callback fails as an invalid request instead of
            // proceeding with the mismatched size.
            if (restartResult.Failed)
            {
                Logger.Warn($"Could not restart hydration: {restartResult.ToString()}");
                return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_INVALID_REQUEST, $"Could not restart hydration: {restartResult.ToString()}");
            }

            return OpResult.NoResult;
        }

        private DownloadOpResult HandleTransferFailureHResult(HRESULT transferResult, RegistryEntry entry)
        {
            Logger.Error($"Fetch placeholder data for {entry.LogName} failed: {transferResult.ToString()}");
            // A cancellation reported by Windows is turned into OperationCanceledException, which
            // ProcessFetchDataAsync rethrows instead of mapping to an error status.
            if (transferResult == HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_REQUEST_CANCELED))
            {
                throw new OperationCanceledException();
            }

            return new DownloadOpResult(Success: false, Result: ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL, $"Fetch data for {entry.LogName} failed: {transferResult.ToString()}"));
        }

        /// <summary>
        /// Pairs whether the download finished with the OpResult that ProcessFetchDataAsync returns
        /// whenever Success is false.
        /// </summary>
        private record struct DownloadOpResult(bool Success, OpResult Result);
    }
}
