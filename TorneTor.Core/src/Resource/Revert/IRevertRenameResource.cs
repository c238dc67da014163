using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert;

/// <summary>
/// Takes an optional error code, which the move revert does not. Like the move revert, it does not
/// extend IRevertResource.
/// </summary>
public interface IRevertRenameResource
{
    /// <summary>
    /// Reverts the last recorded rename operation.
    /// </summary>
    /// <exception cref="Exception">Reraises all exceptions during actual reverting.</exception>
    Task<bool> RevertRenameAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken);
}
