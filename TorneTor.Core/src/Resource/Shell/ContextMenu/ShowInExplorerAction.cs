/*
 * Shows a selected entry in the file explorer. ExecuteAsync turns the entry's path into a full
 * absolute path, checks that it exists and asks the process utilities to select it. A missing path
 * and any thrown exception each lead to their own error toast and FAILED. The action is available
 * for any non-null payload.
 */
using System;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Utils;
using TorneTor.Utils.Entry;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu {
    /// <summary>
    /// Opens Windows file explorer and highlights selected files/folders.
    /// </summary>
    [ContextMenuAction(ContextMenuActionType.CmatShowInExplorer)]
    class ShowInExplorerAction : ASingleEntryContextMenuAction {

        private readonly IFileUtils _fileUtils;
        private readonly IProcessUtils _processUtils;

        public ShowInExplorerAction(IFileUtils fileUtils, IProcessUtils processUtils) {
            _fileUtils = fileUtils;
            _processUtils = processUtils;
        }

        protected override Task<ExecutionResult> ExecuteAsync(IEntryWrapper entry, CancellationToken cToken) {
            try {
                string path = DataPathUtils.GetFullPath(entry.FilePath);
                Logger.Debug("Trying to show document in explorer @ '" + Obfuscator.Path(path) + "'");
                // This check runs after the debug log, so an empty or whitespace path is logged
                // first. The ArgumentException goes to the catch below, which shows the general
                // toast rather than the not-exists toast.
                ArgumentException.ThrowIfNullOrWhiteSpace(path);
                string absPath = DataPathUtils.EnsureIsAbsolutePath(path);
                //It happens that the document does not exist.
                //In this case, the user is notified.
                if (!_fileUtils.PathExists(absPath)) {
                    Logger.Warn("Cannot open document at '" + Obfuscator.Path(path) + "' because it does not exist.");
                    Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.ErrorShowDocumentNotExistsNotification));
                    return Task.FromResult(ExecutionResult.FAILED);
                }
                _processUtils.SelectInExplorer(absPath);
                return Task.FromResult(ExecutionResult.OK);
            } catch (Exception e) {
                Logger.Warn("Failed to show document in file explorer", e);
                Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorShowDocumentInExplorerNotification));
                return Task.FromResult(ExecutionResult.FAILED);
            }
        }

        protected override Task<bool> TestAvailableForPayloadAsync(IEntryWrapper payload, CancellationToken cToken) {
            return Task.FromResult(payload != null);
        }
    }
}
