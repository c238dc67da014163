/*
 * Checks asynchronously whether a path exists and whether a directory is mounted; the timeline
 * dispatcher service and the directory path may be null.
 */
using TorneTor.Service.Sync;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Utils.Mount
{
    public interface IMountUtils
    {
        Task<bool> DoesPathExistAsync(ITimelineDispatcherService? timelineDispatcherService, string path, CancellationToken cToken);
        Task<bool> IsMountedAsync(ITimelineDispatcherService? timelineDispatcherService, string? dirPath, bool ignoreRecentChecks, CancellationToken cToken);
    }
}
