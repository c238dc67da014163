/*
 * Declares checks on a RegistryEntry: two are asynchronous and cancellable, and one is
 * synchronous; each answers with a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;

namespace TorneTor.Persistence.Registry.Resource;

public interface IRegistryEntryResource
{
    Task<bool> HasChecksumChangedAsync(RegistryEntry entry, CancellationToken cToken);

    Task<bool> IsLocalChangeAsync(RegistryEntry entry, CancellationToken cToken);

    bool IsUnconfirmedChange(RegistryEntry entry);
}
