/*
 * Downloads a document through a transfer context, or downloads a given backend version into a
 * temporary path and returns a string. Progress is reported as two long values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Transfer
{
    public interface IFileDownloader
    {
        Task DownloadDocumentAsync(FileTransferContext context, CancellationToken cToken);

        /// <summary>
        /// Downloads a given backend version to disk
        /// </summary>
        Task<string> DownloadDocumentToPathAsync(string userId, string backendId, long version, string tempDownloadPath, Action<long, long> progress, CancellationToken cToken);
    }
}
