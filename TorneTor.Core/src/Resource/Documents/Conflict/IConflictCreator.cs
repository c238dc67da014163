/*
 * Declares conflict handling for a registry entry: creating or updating its conflict, and asking
 * separately whether it has a remote or a local conflict.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Documents.Conflict;

public interface IConflictCreator
{
    Task CreateOrUpdateConflictAsync(RegistryEntry entry, CancellationToken cToken);
    Task<bool> HasRemoteConflictAsync(RegistryEntry entry, CancellationToken cToken);
    Task<bool> HasLocalConflictAsync(RegistryEntry entry, CancellationToken cToken);
}
