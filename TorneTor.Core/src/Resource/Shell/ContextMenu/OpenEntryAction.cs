/*
 * Opens the file or folder behind an entry wrapper with the shell's default handler after
 * confirming that the path exists. A missing path gets a specific error toast. Any exception,
 * including one for a blank path, is logged and shown as a generic open failure.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Utils;
using TorneTor.Utils.Entry;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatOpen)]
    public class OpenEntryAction : ASingleEntryContextMenuAction
    {
        private readonly IFileUtils _fileUtils;
        private readonly IProcessUtils _processUtils;

        public OpenEntryAction(IFileUtils fileUtils, IProcessUtils processUtils)
        {
            _fileUtils = fileUtils;
            _processUtils = processUtils;
        }

        protected override Task<ExecutionResult> ExecuteAsync(IEntryWrapper entry, CancellationToken cToken)
        {
            try
            {
                // The stored path is resolved to a full path, then forced to be absolute before
                // the existence check.
                string path = DataPathUtils.GetFullPath(entry.FilePath);
                var type = entry.FileType.ToString().ToLower();

                Logger.Debug($"Trying to open {type} @ '{Obfuscator.Path(path)}'");
                // Checked after the debug log, so the attempted path still appears there; a blank
                // path throws into the generic catch below.
                ArgumentException.ThrowIfNullOrWhiteSpace(path, nameof(path));
                string absolutPath = DataPathUtils.EnsureIsAbsolutePath(path);

                // Covers both files and directories, because the entry may be either type.
                if (!_fileUtils.PathExists(absolutPath))
                {
                    Logger.Warn($"Cannot open {type} at '{Obfuscator.Path(path)}' because it does not exist.");
                    Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.ErrorOpenDocumentNotExistsNotification));
                    return Task.FromResult(ExecutionResult.FAILED);
                }

                _processUtils.OpenWithShell(absolutPath);
                return Task.FromResult(ExecutionResult.OK);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to open", ex);
                Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.SearchErrorOpenDocumentNotification));
                return Task.FromResult(ExecutionResult.FAILED);
            }
        }
    }
}
