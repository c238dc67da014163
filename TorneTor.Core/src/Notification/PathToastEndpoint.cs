/*
 * Handles clicks on toasts that carry a file system path. If the PATH argument is present,
 * non-empty and exists, that path is selected in Explorer. Otherwise it logs at debug level and
 * does nothing.
 */
using TorneTor.Utils;
using Microsoft.Toolkit.Uwp.Notifications;
using log4net;
using TorneTor.FileSystem.Util;

namespace TorneTor.Notification
{
    public class PathToastEndpoint : IToastEndpoint
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(PathToastEndpoint));
 
        private readonly IProcessUtils _processUtils;
        private readonly IFileUtils _fileUtils;

        public ClientToastType Type => ClientToastType.PATH;

        public PathToastEndpoint(IProcessUtils processUtils, IFileUtils fileUtils)
        {
            _processUtils = processUtils;
            _fileUtils = fileUtils;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, and the cancellation token is not used.
        /// </summary>
        public Task HandleNotificationAsync(ToastArguments arguments, CancellationToken cToken)
        {
            if (!arguments.TryGetValue("PATH", out var path))
            {
                _logger.Debug("No path found in notification arguments.");
                return Task.CompletedTask;
            }

            // The key can be present with an empty value. Such a value is rejected here, before
            // the existence check.
            if (string.IsNullOrEmpty(path))
            {
                _logger.Debug($"Invalid path provided in notification arguments.");
                return Task.CompletedTask;
            }

            if (!_fileUtils.PathExists(path))
            {
                _logger.Debug($"Path '{Obfuscator.Path(path)}' provided in notification arguments which does not exist.");
                return Task.CompletedTask;
            }

            _processUtils.SelectInExplorer(path);

            return Task.CompletedTask;
        }
    }
}
