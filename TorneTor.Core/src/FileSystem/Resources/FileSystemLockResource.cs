/*
 * Exposes static lock probes as instance methods of IFileSystemLockResource. Each method forwards
 * its argument unchanged and returns the helper's result. Most forward to TestFileLock and
 * TestFileLockMultiple, which try to open handles with specific access and share modes. The child
 * delete check and the exclusive check go to OpLockCollection and OpLock instead.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.FileSystem.Util;
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Resources;

public class FileSystemLockResource : IFileSystemLockResource
{
    public Task<bool> IsAnyChildLockedForDeleteAsync(string path, CancellationToken cToken)
    {
        return OpLockCollection.IsAnyChildLockedForDeleteAsync(path, cToken);
    }

    public bool IsLockedForWrite(string filePath)
    {
        return TestFileLock.IsLockedForWrite(filePath);
    }

    public bool IsEntryLockedForMoveOrRename(RegistryEntry entry)
    {
        return TestFileLock.IsEntryLockedForMoveOrRename(entry);
    }

    public bool IsAnyChildEntryLockedForMoveOrRename(RegistryEntry entry)
    {
        return TestFileLockMultiple.IsAnyChildEntryLockedForMoveOrRename(entry);
    }

    public bool IsLockedForAttributeRead(string path)
    {
        return TestFileLock.IsLockedForAttributeRead(path);
    }

    public bool IsEntryLockedForRead(RegistryEntry entry)
    {
        return TestFileLock.IsEntryLockedForRead(entry);
    }

    public bool IsEntryLockedForExclusive(RegistryEntry entry)
    {
        return OpLock.IsEntryLockedForExclusive(entry);
    }
}
