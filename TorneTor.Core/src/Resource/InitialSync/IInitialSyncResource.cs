/*
 * Declares a single cancellable entry point that runs the initial sync.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.InitialSync;

public interface IInitialSyncResource
{
    Task RunInitialSync(CancellationToken cToken);
}
