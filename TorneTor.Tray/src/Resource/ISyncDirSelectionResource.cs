/*
 * Prompts for the initial sync directory and returns a boolean result, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Resource
{
    public interface ISyncDirSelectionResource
    {
        Task<bool> PromptInitialSyncDirSelectionAsync(CancellationToken cToken);
    }
}
