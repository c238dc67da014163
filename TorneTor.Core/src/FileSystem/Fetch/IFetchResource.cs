/*
 * Declares fetching a directory entry's children; a null result is allowed.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Fetch;

public interface IFetchResource
{
	Task<IEnumerable<RegistryEntry>?> FetchDirectoryChildrenAsync(RegistryEntry entry, CancellationToken cToken);
}
