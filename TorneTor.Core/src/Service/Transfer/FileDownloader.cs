using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.FileTransfer;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using TorneTor.Utils;
using log4net;
using Vanara.PInvoke;

namespace TorneTor.Service.Transfer
{
    /// <summary>
    /// Downloads documents: a queued download brings the server's current content into the
    /// document's file; a version for a conflict is written to a file of its own.
    /// </summary>
    public class FileDownloader : IFileDownloader
    {
        private const int COPY_BUFFER_SIZE = 81920;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(FileDownloader));

        private readonly IDocumentRestClient _documentRestClient;
        private readonly IFileUtils _fileUtils;
        private readonly IPlaceholderConversionResource _placeholderConversionResource;
        private readonly IDbExecutor _dbExecutor;

        public FileDownloader(IDocumentRestClient documentRestClient, IFileUtils fileUtils, IPlaceholderConversionResource placeholderConversionResource, IDbExecutor dbExecutor)
        {
            _documentRestClient = documentRestClient;
            _fileUtils = fileUtils;
            _placeholderConversionResource = placeholderConversionResource;
            _dbExecutor = dbExecutor;
        }

        /// <summary>
        /// As a conflict's remote version is brought in: the content goes to the entry's temporary
        /// file, hashed while it is written, replaces the document's file, which becomes an in-sync
        /// placeholder again, and the registry takes its checksum. Both the caller's token and the
        /// per-registry download context can cancel the download.
        /// </summary>
        public async Task DownloadDocumentAsync(FileTransferContext context, CancellationToken cToken)
        {
            using TaskManagementUtil.SyncCancellationContext cancellationContext = TaskManagementUtil.CreateCancellationContext(context.RegistryId, context.UserId, FileTransferDirection.DOWN);
            using CancellationTokenSource combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cToken, cancellationContext.Token);

            string path = DataPathUtils.GetFullPath(context.FilePath);
            string tmpPath = DataPathUtils.GetDocumentTmpPath(context.UserId, context.RegistryId);
            Directory.CreateDirectory(Path.GetDirectoryName(tmpPath));
            _logger.Debug($"Downloading document '{context.BackendId}' to '{Obfuscator.Path(path)}'");
            string checksum = await DownloadAsync(context.UserId, context.BackendId, tmpPath, null, combinedTokenSource.Token);

            _fileUtils.MoveAndReplaceFile(tmpPath, path);
            _placeholderConversionResource.ConvertToPlaceholder(path, context.RegistryId, CldApi.CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC);
            await _dbExecutor.ExecuteAsync<IRegistryPersistence>((p, token) => p.UpdateEntryByIdAsync(context.RegistryId, checksum, RegistryStatus.Synced, token), cToken);
        }

        /// <summary>
        /// The server sends the document's current content; the version is the one the caller read
        /// from the document's metadata.
        /// </summary>
        public async Task<string> DownloadDocumentToPathAsync(string userId, string backendId, long version, string tempDownloadPath, Action<long, long> progress, CancellationToken cToken)
        {
            _logger.Debug($"Downloading version {version} of document '{backendId}' to '{Obfuscator.Path(tempDownloadPath)}'");
            await DownloadAsync(userId, backendId, tempDownloadPath, progress, cToken);
            return tempDownloadPath;
        }

        /// <summary>
        /// Writes the document's current content to the path; returns its SHA-1 checksum as the
        /// registry keeps it.
        /// </summary>
        private async Task<string> DownloadAsync(string userId, string backendId, string path, Action<long, long> progress, CancellationToken cToken)
        {
            using DownloadRequest downloadRequest = await _documentRestClient.DownloadDocumentAsync(userId, backendId, 0, cToken);
            await using var fileStream = new HashingStream(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None), SHA1.Create(), true);

            var buffer = new byte[COPY_BUFFER_SIZE];
            long current = 0;
            int read;
            while ((read = await downloadRequest.DataStream.ReadAsync(buffer, cToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), cToken);
                current += read;
                progress?.Invoke(current, downloadRequest.ContentLength);
            }
            return Convert.ToHexString(fileStream.ComputeHash());
        }
    }
}
