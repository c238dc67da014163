/*
 * Uploads the document described by a file transfer context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Transfer
{
    public interface IFileUploader
    {
        Task UploadDocumentAsync(FileTransferContext context, CancellationToken cToken);
    }
}
