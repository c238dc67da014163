/*
 * Declares a read-lock test by path and a move-or-rename lock test by RegistryEntry.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Resources;

public interface ITestFileLockResource
{
	bool IsLockedForRead(string path);

	bool IsEntryLockedForMoveOrRename(RegistryEntry entry);
}
