using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Utils;
using log4net;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// Downloads documents: a queued download hydrates the document's placeholder, so the content
    /// arrives through the fetch-data callback; a version for a conflict is written to a file of
    /// its own.
    /// </summary>
    public class FileDownloader : IFileDownloader
    {
        private const int COPY_BUFFER_SIZE = 81920;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(FileDownloader));

        private readonly IDocumentRestClient _documentRestClient;
        private readonly IPlaceholderUtils _placeholderUtils;

        public FileDownloader(IDocumentRestClient documentRestClient, IPlaceholderUtils placeholderUtils)
        {
            _documentRestClient = documentRestClient;
            _placeholderUtils = placeholderUtils;
        }

        /// <summary>
        /// Both the caller's token and the per-registry download context can cancel the download.
        /// </summary>
        public async Task DownloadDocumentAsync(FileTransferContext context, CancellationToken cToken)
        {
            using TaskManagementUtil.SyncCancellationContext cancellationContext = TaskManagementUtil.CreateCancellationContext(context.RegistryId, context.UserId, FileTransferDirection.DOWN);
            using CancellationTokenSource combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, cancellationContext.Token);

            string path = DataPathUtils.GetFullPath(context.FilePath);
            _logger.Debug($"Downloading document '{context.BackendId}' to '{Obfuscator.Path(path)}'");
            var placeholder = _placeholderUtils.FromPath(path);
            await Task.Run(() => _placeholderUtils.HydratePlaceholder(placeholder), combinedTokenSource.Token);
        }

        /// <summary>
        /// The server sends the document's current content; the version is the one the caller read
        /// from the document's metadata.
        /// </summary>
        public async Task<string> DownloadDocumentToPathAsync(string userId, string backendId, long version, string tempDownloadPath, Action<long, long> progress, CancellationToken cToken)
        {
            _logger.Debug($"Downloading version {version} of document '{backendId}' to '{Obfuscator.Path(tempDownloadPath)}'");
            using DownloadRequest downloadRequest = await _documentRestClient.DownloadDocumentAsync(userId, backendId, 0, cToken);
            await using var fileStream = new FileStream(tempDownloadPath, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[COPY_BUFFER_SIZE];
            long current = 0;
            int read;
            while ((read = await downloadRequest.DataStream.ReadAsync(buffer, cToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), cToken);
                current += read;
                progress?.Invoke(current, downloadRequest.ContentLength);
            }
            return tempDownloadPath;
        }
    }
}
