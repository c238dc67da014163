/*
 * Declares two cancellable pinning operations on a directory RegistryEntry:
 * CheckDirectoryParentPinnedAndPinAsync and PinDirectoryAsync.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Resource.FolderOperation;

namespace TorneTor.CloudFilterAPI.Placeholders.Pinning;

public interface IDirectoryPinResource
{
	Task CheckDirectoryParentPinnedAndPinAsync(RegistryEntry registryEntry, CancellationToken cToken);

	Task PinDirectoryAsync(RegistryEntry entry, CancellationToken cToken);
}
