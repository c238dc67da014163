/*
 * Handles a list of additional app argument strings asynchronously, with cancellation support.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Resource
{
    public interface IAdditionalAppArgsResource
    {
        Task HandleAdditionalAppArgsAsync(List<string> arguments, CancellationToken cToken);
    }
}
