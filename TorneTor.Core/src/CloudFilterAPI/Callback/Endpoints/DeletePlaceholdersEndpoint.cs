/*
 * Decides whether a placeholder deletion may proceed and acknowledges it with ACK_DELETE.
 * ShouldInvokeEndpoint handles the cheap cases first, in order: an undelete flag or an ignored
 * file name is accepted at once. A running blocking activity rejects the delete with
 * STATUS_CLOUD_FILE_REQUEST_ABORTED and shows a warning toast. Otherwise InvokeEndpointAsync asks
 * the placeholder operation resource to test a delete, tells the user the outcome, and maps the
 * test result to a completion status.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Resource.FolderOperation;
using TorneTor.Service.Activity;
using TorneTor.Utils;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;


namespace TorneTor.CloudFilterAPI.Callback.Endpoints
{
    internal class DeletePlaceholdersEndpoint : CloudFilterResultCallbackEndpoint<CF_OPERATION_PARAMETERS.ACKDELETE>
    {
        /// <summary>
        /// Undelete flag value defined locally; when it is set, the callback is accepted without
        /// any test.
        /// </summary>
        private const CF_CALLBACK_DELETE_FLAGS CF_CALLBACK_DELETE_FLAGS_UNDELETE = (CF_CALLBACK_DELETE_FLAGS)0x2;
        private readonly IPlaceholderOperationResource _placeholderOperation;
        private readonly IActivityService _activityService;

        public DeletePlaceholdersEndpoint(
            IPlaceholderOperationResource placeholderOperation,
            IActivityService activityService) : base(CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE)
        {
            _placeholderOperation = placeholderOperation;
            _activityService = activityService;
        }

        protected override bool ShouldInvokeEndpoint(out OpResult preCheckOpResult)
        {
            if (Context.CallbackParams.Delete.Flags.HasFlag(CF_CALLBACK_DELETE_FLAGS_UNDELETE))
            {
                preCheckOpResult = OkOpResult();
                return false;
            }

            // Ignored file names are accepted before the activity check, so they can be deleted
            // even while a blocking activity runs.
            if (FileNameUtils.IsIgnored(FullPath))
            {
                preCheckOpResult = OkOpResult();
                return false;
            }

            // While an activity is running, every remaining delete is aborted. The user sees a
            // toast with the initial-sync warning message, and the error text includes the full
            // path.
            if (_activityService.HasActiveOperation)
            {
                Logger.Warn($"Client is still running a blocking operation ({_activityService.ActivityStatus}). Cannot delete placeholder right now on \"{Obfuscator.Path(FullPath)}\"");
                Notifications.ShowToast?.Invoke(
                    ToastSettings.Warn(Messages.OperationNotAllowedDuringInitialSync, "initial_sync_warning")
                );
                preCheckOpResult = ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_REQUEST_ABORTED, "Client is running blocking operation. Please wait. \"" + FullPath + "\"", OpErrorCodes.NONE);
                return false;
            }

            // Only this path lets the base class go on to InvokeEndpointAsync.
            preCheckOpResult = OpResult.NoResult;
            return true;
        }

        protected override async Task<OpResult> InvokeEndpointAsync(CancellationToken cToken)
        {
            Logger.Debug($"OnDeletePlaceholder by \"{ProcessInfo.ImagePath}\"(\"{ProcessInfo.CommandLine}\") ProcID: {ProcessInfo.ProcessId} Path: \"{Obfuscator.Path(FullPath)}\" Flags: {Context.CallbackParams.Delete.Flags}");

            // Tests PopDelete for FullPath with no second path and with the requesting process's
            // image path. Cancellation through cToken is turned into a result by the base class.
            PlaceholderOperationTestResult result = await _placeholderOperation.TestOperationAsync(
                new PlaceholderOperationTestArgs(
                    PlaceholderOperation.PopDelete,
                    FullPath,
                    null,
                    ProcessInfo.ImagePath
                ),
                cToken);

            // Notification is requested for every test result, including success, before the
            // status is chosen.
            _placeholderOperation.NotifyUserOfOperationResult(PlaceholderOperation.PopDelete, result, FullPath);

            // Archiving, ownership and rights denials map to ACCESS_DENIED, and tenants map to
            // NOT_SUPPORTED. For example, PorFailUnowned returns ACCESS_DENIED with the ownership
            // message.
            switch (result)
            {
                case PlaceholderOperationTestResult.PorOk:
                    return OkOpResult();
                case PlaceholderOperationTestResult.PorFailTenant:
                    return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED, "Cannot delete tenants");
                case PlaceholderOperationTestResult.PorFailArchived:
                    return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_ACCESS_DENIED, "User deletion not allowed due to archiving.");
                case PlaceholderOperationTestResult.PorFailUnowned:
                    return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_ACCESS_DENIED, "User deletion not allowed due to ownership.");
                case PlaceholderOperationTestResult.PorFailInsufficientRights:
                    return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_ACCESS_DENIED, "User deletion not allowed due to insufficient rights.");
                // Any other test result rejects the delete as NOT_SUPPORTED.
                default:
                    return ErrorOpResult(CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED, "Cannot delete placeholder");
            }
        }

        /// <summary>
        /// The base class uses this for both OkOpResult and ErrorOpResult, so every acknowledgement
        /// from this endpoint is an ACKDELETE carrying the chosen status.
        /// </summary>
        protected override CF_OPERATION_PARAMETERS.ACKDELETE? GetParamInstanceWithStatus(NTStatus completionStatus)
        {
            return new CF_OPERATION_PARAMETERS.ACKDELETE
            {
                CompletionStatus = completionStatus
            };
        }
    }
}
