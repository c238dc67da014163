/*
 * Declares cancellable pin checks on a RegistryEntry; CheckPin receives the parent's pinned state
 * as an argument, while the other takes only the entry.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Resource.FolderOperation;

namespace TorneTor.CloudFilterAPI.Placeholders.Pinning;

public interface IFilePinResource
{
	Task CheckParentPinnedAndPinAsync(RegistryEntry registryEntry, CancellationToken cToken);

	Task CheckPin(RegistryEntry registryEntry, bool isParentPinned, CancellationToken cToken);
}
