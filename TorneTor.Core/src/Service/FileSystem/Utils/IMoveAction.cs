/*
 * Moves srcPath to dstPath; replace controls whether an existing destination is overwritten.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.FileSystem.Utils
{
    public interface IMoveAction
    {
        Task MoveAsync(string srcPath, string dstPath, bool replace, CancellationToken cToken);
    }
}
