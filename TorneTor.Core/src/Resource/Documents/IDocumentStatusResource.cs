/*
 * Declares three asynchronous status setters for a document's RegistryEntry: unlocked, locked and
 * owned, and locked and not owned.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Rest.Clients.Documents;
using log4net;

namespace TorneTor.Resource.Documents;

public interface IDocumentStatusResource
{
    Task SetDocumentStatusUnlockedAsync(RegistryEntry entry, CancellationToken cToken);
    /// <summary>
    /// Only the owned variant takes an autoLock flag.
    /// </summary>
    Task SetDocumentStatusLockedOwnedAsync(RegistryEntry entry, bool autoLock, CancellationToken cToken);
    Task SetDocumentStatusLockedNotOwnedAsync(RegistryEntry entry, CancellationToken cToken);
}
