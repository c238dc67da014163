/*
 * Creates a desktop.ini file inside the sync root.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Shell
{
    public interface IDesktopIniResource
    {
        Task CreateDesktopIniInSyncRootAsync(CancellationToken cToken);
    }
}
