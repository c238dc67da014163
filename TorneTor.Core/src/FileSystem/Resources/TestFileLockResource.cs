/*
 * Exposes two TestFileLock probes as instance methods of ITestFileLockResource: read lock by path
 * and move-or-rename lock by registry entry.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Resources;

internal class TestFileLockResource : ITestFileLockResource
{
    public bool IsLockedForRead(string path)
    {
        return TestFileLock.IsLockedForRead(path);
    }

    public bool IsEntryLockedForMoveOrRename(RegistryEntry entry)
    {
        return TestFileLock.IsEntryLockedForMoveOrRename(entry);
    }
}
