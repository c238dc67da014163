using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert;

/// <summary>
/// This is the base contract for the content, delete and folder reverts. It also clears the sync
/// state on the entry.
/// </summary>
public interface IRevertResource
{
    /// <summary>
    /// Reverts the last recorded change, removing the syncstate from the corresponding registry entry.
    /// </summary>
    /// <exception cref="Exception">Reraises all exceptions during actual reverting.</exception>
    Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken, bool notifyUser = true);
}
