/*
 * Downloads the latest remote version of a conflicted entry and opens it with the shell. The lock
 * flag on the download result is checked before the downloaded flag, so a locked document gets its
 * own toast instead of a silent false. A cancellation is only logged as a warning, while any other
 * exception also raises an error toast. Every failure path returns false.
 */
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Documents.Conflict;
using TorneTor.Utils;
using log4net;
using Ninject;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Documents.Conflict
{
    public class RemoteConflictPreviewer : IRemoteConflictPreviewer
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(RemoteConflictPreviewer));
        
        private readonly IRemoteConflictVersionDownloader _remoteConflictVersionDownloader;
        private readonly IProcessUtils _processUtils;

        [Inject]
        public RemoteConflictPreviewer(IProcessUtils processUtils, IRemoteConflictVersionDownloader remoteConflictVersionDownloader)
        {
            _processUtils = processUtils;
            _remoteConflictVersionDownloader = remoteConflictVersionDownloader;
        }

        public async Task<bool> DownloadAndOpenLatestRemoteVersionAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry, nameof(entry));

            try
            {
                ConflictDownloadItem conflictDownloadItem = await _remoteConflictVersionDownloader.DownloadRemoteConflictVersionAsync(entry, cToken);
                if (conflictDownloadItem.IsDocumentLockedForDownload)
                {
                    Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.ConflictErrorOpenLatestVersionNotificationInUse,
                        entry));
                    return false;
                }
                if (!conflictDownloadItem.WasDownloaded)
                {
                    return false;
                }

                // Opens the file at TmpPath rather than the entry's own path, so the local
                // document is left as it is.
                _processUtils.OpenWithShell(conflictDownloadItem.TmpPath);

                return true;
            }
            catch (OperationCanceledException)
            {
                // A cancellation shows no toast and falls through to the final return false.
                _logger.Warn($"Fetching of remote version for {entry.LogName} was canceled.");
            }
            catch (Exception e)
            {
                // Any other failure, whether from the download or from opening the file, is logged
                // with its exception and reported to the user.
                _logger.Error($"Could not download remote version of {entry.LogName}.", e);
                Notifications.ShowToast?.Invoke(ToastSettings.EntryError(
                        Messages.ConflictErrorOpenLatestNotificationGeneric,
                        entry));
            }

            return false;
        }
    }
}
