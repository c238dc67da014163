using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert;

/// <summary>
/// Does not extend IRevertResource, so a move revert cannot be used through the generic revert
/// contract.
/// </summary>
public interface IRevertMoveResource
{
    /// <summary>
    /// Reverts the last recorded move operation.
    /// </summary>
    /// <exception cref="Exception">Reraises all exceptions during actual reverting.</exception>
    Task<bool> RevertMoveAsync(RegistryEntry entry, CancellationToken cToken);
}
