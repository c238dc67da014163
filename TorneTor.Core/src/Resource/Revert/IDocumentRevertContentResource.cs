using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert;

/// <summary>
/// Adds an overload that returns a bool and takes no errorCode. A document cannot stay locked after
/// its content is reverted.
/// </summary>
public interface IDocumentRevertContentResource : IRevertResource
{
    /// <summary>
    /// Reverts the current document content to its last known state.
    /// Documents can not be kept locked upon revert.
    /// </summary>
    /// <exception cref="Exception">Reraises all exceptions during actual reverting.</exception>
    Task<bool> RevertChangeAsync(RegistryEntry entry, CancellationToken cToken, bool notifyUser = true);
}
