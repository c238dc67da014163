using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Integrity;

/// <summary>
/// Checks a single registry entry, which catches a deleted local file that a check by enumerating
/// files can miss.
/// </summary>
public interface IPlaceholderIntegrityResource
{
    /// <summary>
    /// Checks whether a file is a placeholder while being locally synced, but has its local file deleted, as there
    /// is a sneaky and subtle bug in cfapi that can cause the integrity check for file existence not to catch that since it
    /// enumerates files.
    /// </summary>
    Task CheckPlaceholderIntegrityAsync(RegistryEntry registryEntry, CancellationToken cToken);
}
