/*
 * Declares deleting several location entries at once, reporting progress through a beacon,
 * optionally silently.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Utils;

namespace TorneTor.Resource.Location;

public interface ILocationDeletionResource
{
    Task<bool> DeleteLocationsAsync(RegistryEntry[] locationEntries, ProgressBeacon progressBeacon, bool silent, CancellationToken cToken);
}
