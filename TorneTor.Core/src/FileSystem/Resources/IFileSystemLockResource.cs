/*
 * Declares lock queries by path or RegistryEntry covering read, write, attribute read, exclusive
 * use, and move or rename, including child entries; only the delete check on children is
 * asynchronous.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Resources;

public interface IFileSystemLockResource
{
	Task<bool> IsAnyChildLockedForDeleteAsync(string path, CancellationToken cToken);

	bool IsLockedForWrite(string filePath);

	bool IsEntryLockedForRead(RegistryEntry entry);

	bool IsEntryLockedForMoveOrRename(RegistryEntry entry);

	bool IsAnyChildEntryLockedForMoveOrRename(RegistryEntry entry);

	bool IsEntryLockedForExclusive(RegistryEntry entry);

	bool IsLockedForAttributeRead(string path);
}
