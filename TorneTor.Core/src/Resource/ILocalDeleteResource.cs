/*
 * Declares three asynchronous ways to act on a removed RegistryEntry: automatic deletion, removal
 * from a collection, and document deletion.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;
using TorneTor.Rest;
using TorneTor.Rest.Clients.Documents;
using log4net;

namespace TorneTor.Resource;

public interface ILocalDeleteResource
{
    Task DeleteAutoAsync(RegistryEntry deletedEntry, CancellationToken cToken);

    Task RemoveDocumentFromCollectionAsync(RegistryEntry removedEntry, CancellationToken cToken);

    Task DeleteDocumentAsync(RegistryEntry removedEntry, CancellationToken cToken);
}
