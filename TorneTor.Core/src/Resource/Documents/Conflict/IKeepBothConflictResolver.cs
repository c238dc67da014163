/*
 * Declares one cancellable asynchronous resolve call for a registry entry, yielding a bool.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Documents.Conflict;

public interface IKeepBothConflictResolver
{
    Task<bool> ResolveAsync(RegistryEntry entry, CancellationToken cToken);
}
