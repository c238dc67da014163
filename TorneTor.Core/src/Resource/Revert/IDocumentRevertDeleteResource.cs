using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert;

/// <summary>
/// Recreates a deleted document instead of undoing a content change, and returns no success flag.
/// </summary>
public interface IDocumentRevertDeleteResource : IRevertResource
{
    /// <summary>
    /// Reverts the deleted document and recreates it to its last known state.
    /// </summary>
    /// <exception cref="Exception">Reraises all exceptions during actual reverting.</exception>
    Task RecreateEntryAsync(RegistryEntry entry, CancellationToken cToken);
}
