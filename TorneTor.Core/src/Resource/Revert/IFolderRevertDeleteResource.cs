using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Revert;

/// <summary>
/// This is the folder counterpart of RecreateEntryAsync and likewise returns nothing.
/// </summary>
public interface IFolderRevertDeleteResource : IRevertResource
{
    /// <summary>
    /// Reverts the deletion of a folder and recreates it at its last known state.
    /// </summary>
    /// <exception cref="Exception">Reraises all exceptions during actual reverting.</exception>
    Task RecreateFolderEntryAsync(RegistryEntry entry, CancellationToken cToken);
}
