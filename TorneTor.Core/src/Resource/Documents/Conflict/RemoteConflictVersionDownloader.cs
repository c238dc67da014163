/*
 * Downloads the latest remote version of a conflicted document into that entry's conflict
 * directory while a progress window is shown. It returns a ConflictDownloadItem holding the
 * temporary path, the remote version and the remote clean name. It returns early with a null path
 * when the local version is already current. It also returns early when a file of the expected
 * size is already there, or when the temporary file is locked for write, the only case that passes
 * true as the fourth argument. Cancellation can come from the caller or from the progress window.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Resources;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Service.Transfer;
using TorneTor.Utils;
using log4net;
using Ninject;

namespace TorneTor.Resource.Documents.Conflict
{
    public class RemoteConflictVersionDownloader : IRemoteConflictVersionDownloader
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(RemoteConflictVersionDownloader));

        private readonly IDocumentRestClient _documentRestClient;
        private readonly IFileDownloader _fileDownloader;
        private readonly IFileSystemLockResource _fileSystemLockResource;

        [Inject]
        public RemoteConflictVersionDownloader(
            IDocumentRestClient documentRestClient,
            IFileDownloader fileDownloader,
            IFileSystemLockResource fileSystemLockResource)
        {
            _documentRestClient = documentRestClient;
            _fileDownloader = fileDownloader;
            _fileSystemLockResource = fileSystemLockResource;
        }

        public async Task<ConflictDownloadItem> DownloadRemoteConflictVersionAsync(RegistryEntry entry, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(entry);

            // The window is disposed when the method returns. With no handler registered, beacon
            // is null and every beacon call is skipped.
            using var beacon = Notifications.ShowProgressWindow?.Invoke(Messages.ConflictProgressDownloadingLatestTitle,
                string.Format(Messages.ConflictProgressDownloadingLatestMessage, entry.DisplayName), 0d, 1d);
            
            // Linking both tokens lets either the caller or the window stop the metadata fetch and
            // the download; without a window only the caller's token applies.
            var cTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, beacon?.Token ?? CancellationToken.None);

            beacon?.Indeterminate(Messages.ConflictProgressDownloadingLatestFetchingMetadata, true);
            var metaData = await _documentRestClient.GetDocumentMetadataAsync<Rest.Clients.Documents.Metadata.DocumentBasicMetadata>(entry.UserId, entry.BackendId, cTokenSource.Token);
            
            
            // Equal versions mean there is nothing newer, so no file is downloaded and the
            // returned path is null.
            if (entry.Version == metaData.Version)
            {
                _logger.Warn($"Version of '{entry.DisplayName}' ({entry.Version}) is already the latest version ({metaData.Version}).");
                return new ConflictDownloadItem(null, metaData.Version, metaData.CleanName());
            }
            
            // The path depends on the remote version, so each new remote version gets its own
            // temporary file.
            var tmpPath = DataPathUtils.GetDocumentConflictFilePath(entry, metaData.Version);

            // create document temp directory
            var conflictDirectory = DataPathUtils.GetDocumentConflictDirectory(entry);
            if (!Directory.Exists(conflictDirectory))
            {
                Directory.CreateDirectory(conflictDirectory);
            }
            
            beacon?.Indeterminate(Messages.ConflictProgressDownloadingLatestInitializing, true);
            var tmpFile = new FileInfo(tmpPath);
            // An earlier download is reused on length alone. For example, a metadata size of 1024
            // and an existing file of 1024 bytes return at once.
            if (tmpFile.Exists && tmpFile.Length == metaData.Size)
            {
                _logger.Debug($"File for '{entry.DisplayName}' (local: {entry.Version}, remote: {metaData.Version}) was already downloaded.");
                return new ConflictDownloadItem(tmpPath, metaData.Version, metaData.CleanName());
            }

            if (_fileSystemLockResource.IsLockedForWrite(tmpPath))
            {
                _logger.Debug($"Won't download '{entry.DisplayName}' (local: {entry.Version}, remote: {metaData.Version}) as the temporary file is currently in use.");
                return new ConflictDownloadItem(tmpPath, metaData.Version, metaData.CleanName(), true);
            }

            // Progress is current divided by total. For example, 512 of 2048 bytes gives 0.25,
            // shown as 25.
            await _fileDownloader.DownloadDocumentToPathAsync(entry.UserId, entry.BackendId, metaData.Version, tmpPath, (current, total) =>
                {
                    var percent = ((double)current / total);
                    beacon?.ReportProgress(string.Format(Messages.ConflictProgressDownloadingLatestDownloading, entry.DisplayName, Math.Round(percent * 100)), percent, true);
                }, cTokenSource.Token);

            return new ConflictDownloadItem(tmpPath, metaData.Version, metaData.CleanName());
        }
    }
}
