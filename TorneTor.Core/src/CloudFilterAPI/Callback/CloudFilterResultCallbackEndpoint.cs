/*
 * Bridges a Cloud Files callback to its acknowledgement. HandleCFCallback first asks
 * ShouldInvokeEndpoint whether to run the endpoint. If so, it blocks on InvokeEndpointAsync
 * through TryInvokeCFCallbackActionAsync, then sends the resulting parameters back with CfExecute,
 * using the operation type given at construction. Subclasses supply the typed acknowledgement
 * struct through GetParamInstanceWithStatus, and OkOpResult and ErrorOpResult wrap that struct
 * into CF_OPERATION_PARAMETERS. When the result carries an error, a native CF_SYNC_STATUS holding
 * the message is built, passed through the operation info, and freed after the call.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vanara.InteropServices;
using Vanara.PInvoke;
using TorneTor.Utils;
using static Vanara.PInvoke.CldApi;
using TorneTor.Notification;
using TorneTor.Localization;


namespace TorneTor.CloudFilterAPI.Callback
{
    public abstract class CloudFilterResultCallbackEndpoint<T> : CloudFilterCallbackEndpoint where T : struct
    {
        /// <summary>
        /// Operation type placed in the acknowledgement's operation info and shown in cancellation
        /// log messages; it is fixed at construction.
        /// </summary>
        private readonly CF_OPERATION_TYPE _opType;

        /// <summary>
        /// Query whether to invoke the endpoint or directly use an error output.
        /// </summary>
        /// <param name="preCheckOpResult">Error output to be used, if there is no need to invoke the endpoint.</param>
        /// <returns>True, to invoke the endpoint, false to use the <paramref name="preCheckOpResult"/> parameter as result.</returns>
        protected virtual bool ShouldInvokeEndpoint(out OpResult preCheckOpResult)
        {
            // Default has no pre-check, so the endpoint runs on every callback and its result then
            // replaces this placeholder value.
            preCheckOpResult = OpResult.NoResult;
            return true;
        }

        protected abstract Task<OpResult> InvokeEndpointAsync(CancellationToken cToken);

        protected virtual void OnBeforeCfExecute()
        {
        }

        protected HRESULT ExecuteCfOperation(in CF_OPERATION_INFO opInfo, ref CF_OPERATION_PARAMETERS opParams)
        {
            // The hook runs after the result is final but before the system receives it, so
            // subclasses can act at exactly that point.
            OnBeforeCfExecute();
            return CfExecute(in opInfo, ref opParams);
        }

        /// <summary>
        /// Builds the typed acknowledgement carrying the given status. Both result builders call
        /// GetValueOrDefault on it, so a null return becomes a default-initialized struct.
        /// </summary>
        protected abstract T? GetParamInstanceWithStatus(NTStatus completionStatus);

        protected OpResult ErrorOpResult(NTStatus completionStatus, string errorMessage, OpErrorCodes errorCode = OpErrorCodes.NONE)
        {
            // The status code, not NTStatus.ToString: that asks the system (FormatMessage) for its text.
            Logger.Warn($"Failing cloud op (0x{(uint)completionStatus:X8}): {errorMessage}");
            return new OpResult(
                result: CF_OPERATION_PARAMETERS.Create(
                    GetParamInstanceWithStatus(completionStatus).GetValueOrDefault()
                ),
                error: new OpError(errorMessage, errorCode)
            );
        }

        private OpResult ErrorOpResult(Exception e, OpErrorCodes errorCode = OpErrorCodes.NONE)
        {
            // Any exception maps to STATUS_CLOUD_FILE_UNSUCCESSFUL, with the exception message as
            // the error text.
            return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_UNSUCCESSFUL, e.Message, errorCode);
        }

        protected OpResult OkOpResult()
        {
            return new OpResult(
                result: CF_OPERATION_PARAMETERS.Create(
                    GetParamInstanceWithStatus(NTStatus.STATUS_SUCCESS).GetValueOrDefault()
                ),
                error: null
            );
        }

        protected CloudFilterResultCallbackEndpoint(CF_OPERATION_TYPE opType)
        {
            _opType = opType;
        }

        public override void HandleCFCallback()
        {
            IntPtr syncStatusPtr = IntPtr.Zero;
            try
            {
                // Checked here and again just before CfExecute, because the blocking endpoint call
                // can take long enough for disposal to happen in between.
                if (_disposed)
                {
                    return;
                }

                OpResult opResult;
                if (ShouldInvokeEndpoint(out opResult))
                {
                    // Blocks the callback thread until the endpoint finishes;
                    // TryInvokeCFCallbackActionAsync has already turned its exceptions into
                    // results.
                    opResult = TryInvokeCFCallbackActionAsync(Token).Result;
                }

                // A result without parameters returns here without calling CfExecute, so no
                // acknowledgement is sent.
                if (!opResult.Param.HasValue)
                {
                    return;
                }

                if (opResult.Error.HasValue)
                {
                    // The sync status reaches the operation info by pointer, so it must stay
                    // allocated until ExecuteCfOperation returns; the finally block frees it.
                    syncStatusPtr = PrepareSyncStatusStruct(opResult.Error.Value);
                }
                CF_OPERATION_PARAMETERS opParams = opResult.Param.Value;
                var opInfo = CFHelper.MakeOpInfo(_opType, Context.CallbackInfo, syncStatusPtr);
                if (_disposed)
                {
                    return;
                }
                var opResultHResult = ExecuteCfOperation(opInfo, ref opParams);
                if (opResultHResult.Failed)
                {
                    // A request canceled on the system side is only logged. Any other failed
                    // HRESULT is thrown as CloudFilterException and handled by the general catch
                    // below.
                    if (opResultHResult == HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_CLOUD_FILE_REQUEST_CANCELED))
                    {
                        Logger.Warn($"Cloud operation has been canceled by the user on endpoint '{GetType().Name}'.");
                    }
                    else
                    {
                        throw new CloudFilterException($"Failed to execute cloud operation on endpoint '{GetType().Name}'", opResultHResult);
                    }
                }
            }
            catch (OperationCanceledException e)
            {
                Logger.Warn($"CF operation has been canceled on '{GetType().Name}'", e);
                return;
            }
            catch (Exception e)
            {
                // Reported to the background exception handler first, then logged.
                BackgroundThreadExceptionHandler.Throws(e);
                Logger.Error($"Exception while processing CF operation result on endpoint '{GetType().Name}'", e);
                return;
            }
            finally
            {
                if (syncStatusPtr != IntPtr.Zero)
                {
                    // DestroyStructure releases memory owned by marshaled fields before the block
                    // itself is freed.
                    Marshal.DestroyStructure(syncStatusPtr, typeof(CF_SYNC_STATUS));
                    Marshal.FreeHGlobal(syncStatusPtr);
                }
            }
        }

        /// <summary>
        /// Call Marshal.FreeHGlobal on the result, to free the memory.
        /// </summary>
        private static IntPtr PrepareSyncStatusStruct(OpError error)
        {
            // Allocates StructSize bytes and writes the struct at the start. For a non-blank
            // message, its UTF-8 bytes are copied at DescriptionOffset inside the same block, so
            // one FreeHGlobal releases both.
            IntPtr result = IntPtr.Zero;
            try
            {
                CF_SYNC_STATUS syncStatus = error.ToCFSyncStatus();
                result = Marshal.AllocHGlobal((int)syncStatus.StructSize);
                if (result == IntPtr.Zero)
                {
                    throw new OutOfMemoryException("Failed to allocate memory for CF_SYNC_STATUS structure.");
                }

                Marshal.StructureToPtr(syncStatus, result, false);
                if (!string.IsNullOrWhiteSpace(error.ErrorMessage))
                {
                    byte[] errorBytes = System.Text.Encoding.UTF8.GetBytes(error.ErrorMessage);
                    IntPtr errorMessagePtr = IntPtr.Add(result, (int)syncStatus.DescriptionOffset);
                    Marshal.Copy(errorBytes, 0, errorMessagePtr, errorBytes.Length);
                }
                return result;
            }
            catch (Exception)
            {
                // On any failure the partial allocation is released here and the exception
                // rethrown, so the caller never holds memory it has to clean up.
                if (result != IntPtr.Zero)
                {
                    Marshal.DestroyStructure<CF_SYNC_STATUS>(result);
                    Marshal.FreeHGlobal(result);
                }
                throw;
            }
        }

        /// <summary>
        /// Turns every outcome of the endpoint into an OpResult, so the caller only has to deal
        /// with results and not with exceptions raised by the endpoint.
        /// </summary>
        private async Task<OpResult> TryInvokeCFCallbackActionAsync(CancellationToken cToken)
        {
            OpResult opResult;
            try
            {
                opResult = await InvokeEndpointAsync(cToken);
            }
            catch (Exception e)
            when (e is OperationCanceledException && cToken.IsCancellationRequested)
            {
                // Cancellation caused by this callback's own token yields OpResult.NoResult rather
                // than an error status.
                Logger.Debug($"CF callback endpoint '{GetType().Name}' execution for operation {_opType} has been canceled.");
                opResult = OpResult.NoResult;
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException not tied to cToken is reported to the system as a
                // canceled request, with STATUS_CLOUD_FILE_REQUEST_CANCELED.
                Logger.Debug($"CF callback execution of {_opType} has been canceled.");
                opResult = ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_REQUEST_CANCELED, $"Cloud API request {_opType} has been canceled.", OpErrorCodes.NONE);
            }
            catch (Exception e)
            {
                // Any other exception is logged, passed to the background handler, and then
                // reported as STATUS_CLOUD_FILE_UNSUCCESSFUL.
                Logger.Error("Exception in CF callback", e);
                BackgroundThreadExceptionHandler.Throws(e);
                opResult = ErrorOpResult(e);
            }
            return opResult;
        }
    }
}
