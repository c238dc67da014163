/*
 * Picks the file or directory variant of a TestFileLock probe from the entry's type. A file entry
 * is probed itself, and a directory entry is probed by scanning its descendant files. Ineligible
 * entries, and paths whose kind on disk does not match the registry type, report not locked.
 */
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;

namespace TorneTor.FileSystem.Util;

public sealed class TestFileLockMultiple
{
    public static bool IsAnyChildEntryLockedForDelete(RegistryEntry entry)
    {
        return TestLockForAllChildrenOf(entry, TestFileLock.IsFileLockedForDelete, TestFileLock.IsDirectoryLockedForDelete);
    }

    public static bool IsAnyChildEntryLockedForMoveOrRename(RegistryEntry entry)
    {
        return TestLockForAllChildrenOf(entry, TestFileLock.IsFileLockedForMoveOrRename, TestFileLock.IsDirectoryLockedForMoveOrRename);
    }

    private static bool TestLockForAllChildrenOf(RegistryEntry entry, Func<string, bool> fileLockValidator, Func<string, bool> directoryLockValidator)
    {
        if (!TestFileLock.IsEntryEligibleForLockCheck(entry))
        {
            return false;
        }

        var path = DataPathUtils.EnsureIsAbsolutePath(entry.FilePath);
        // File.Exists is false for directories, so a file-typed entry that is a directory on disk
        // returns false.
        if (!entry.FileType.IsDirectoryRepresentation())
        {
            return File.Exists(path)
                && fileLockValidator(path);
        }

        return Directory.Exists(path)
            && directoryLockValidator(path);
    }
}
