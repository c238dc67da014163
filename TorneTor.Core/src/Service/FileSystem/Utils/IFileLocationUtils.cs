/*
 * Decides asynchronously whether a file path counts as an invalid location.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.FileSystem.Utils;

public interface IFileLocationUtils
{
    Task<bool> IsInvalidLocationAsync(string filePath, CancellationToken cToken);
}
