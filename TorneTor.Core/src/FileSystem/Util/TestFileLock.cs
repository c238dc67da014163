/*
 * Probes whether a file or directory is held open in a conflicting way. It tries to open a handle
 * with a chosen access mask and share mode, then closes it straight away. Each static check builds
 * one TestFileLock, calls Test once and reads LockFailed; a path that does not exist is reported
 * as not locked. Directory checks walk every descendant file. The eligibility checks skip cloud
 * placeholders that are neither hydrated nor pinned. A process-wide fake value can override the
 * delete and eligibility results.
 */
using TorneTor.CloudFilterAPI;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using Vanara.PInvoke;
using static Vanara.PInvoke.Kernel32;
using FileAccess = Vanara.PInvoke.Kernel32.FileAccess;

namespace TorneTor.FileSystem.Util;

public sealed class TestFileLock
{
    private readonly FileAccess _fileAccess;
    private readonly FileShare _fileShare;
    private readonly string _lockedPath;
    /// <summary>
    /// When non-null, this value overrides both IsFileLockedForDelete and
    /// IsFileSystemEntryEligibleForLockCheck. It is static, so it affects every caller until
    /// ResetFakeLocks runs.
    /// </summary>
    private static bool? _fakeDeleteLockFailed;

    private bool NotFound { get; set; }
    private Win32Error LockError { get; set; }
    /// <summary>
    /// Any open failure counts as locked, not only a sharing conflict. After a successful open,
    /// LockError keeps its default value and LockFailed is false.
    /// </summary>
    private bool LockFailed => !NotFound && LockError.Failed;

    private TestFileLock(string lockedPath, FileAccess fileAccess, FileShare fileShare)
    {
        _lockedPath = DataPathUtils.EnsureIsAbsolutePath(lockedPath);
        _fileAccess = fileAccess;
        _fileShare = fileShare;
    }

    private void Test()
    {
        // Checking existence first keeps a missing path from being read as a lock error.
        if (!File.Exists(_lockedPath) && !Directory.Exists(_lockedPath))
        {
            NotFound = true;
            return;
        }

        using var handle = CFNativeHelper.ObtainHandle(_lockedPath, _fileAccess, _fileShare);
        if (handle.IsInvalid)
        {
            LockError = GetLastError();
            return;
        }
    }

    public static bool IsLockedForWrite(string path)
    {
        path = DataPathUtils.EnsureIsAbsolutePath(path);
        // Requesting write access with no sharing fails whenever another conflicting handle is
        // open on the path.
        var writeTestFileLock = new TestFileLock(path, FileAccess.GENERIC_WRITE, FileShare.None);
        writeTestFileLock.Test();

        return writeTestFileLock.LockFailed;
    }

    public static bool IsEntryLockedForWrite(RegistryEntry entry)
    {
        if (!IsEntryEligibleForLockCheck(entry))
        {
            return false;
        }

        return IsLockedForWrite(entry.FilePath);
    }

    public static bool IsLockedForRead(string path)
    {
        path = DataPathUtils.EnsureIsAbsolutePath(path);
        var readTestFileLock = new TestFileLock(path, FileAccess.GENERIC_READ, FileShare.ReadWrite);
        readTestFileLock.Test();

        return readTestFileLock.LockFailed;
    }

    public static bool IsFileLockedForReadData(string path)
    {
        path = DataPathUtils.EnsureIsAbsolutePath(path);
        var readTestFileLock = new TestFileLock(path, FileAccess.FILE_READ_DATA, FileShare.Read);
        readTestFileLock.Test();

        return readTestFileLock.LockFailed;
    }

    public static bool IsEntryLockedForRead(RegistryEntry entry)
    {
        if (!IsEntryEligibleForLockCheck(entry))
        {
            return false;
        }

        return IsLockedForRead(entry.FilePath);
    }

    public static bool IsFileLockedForDelete(string path)
    {
        if (_fakeDeleteLockFailed != null)
        {
            return (bool)_fakeDeleteLockFailed;
        }

        path = DataPathUtils.EnsureIsAbsolutePath(path);
        // Opens with DELETE access while sharing read, write and delete, which is the same probe
        // IsFileLockedForMoveOrRename uses.
        var deleteTestFileLock = new TestFileLock(
            lockedPath: path,
            fileAccess: (FileAccess)ACCESS_MASK.DELETE,
            fileShare: FileShare.Read | FileShare.Write | FileShare.Delete);

        deleteTestFileLock.Test();

        return deleteTestFileLock.LockFailed;
    }

    public static bool IsDirectoryLockedForDelete(string path)
    {
        path = DataPathUtils.EnsureIsAbsolutePath(path);

        try
        {
            if (!IsFileSystemEntryEligibleForLockCheck(path))
            {
                return false;
            }

            // Only descendant files are probed, not the directory itself or its subdirectories;
            // the first locked file ends the walk.
            foreach (string childFile in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                if (IsFileSystemEntryEligibleForLockCheck(childFile)
                    && IsFileLockedForDelete(childFile))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Any exception while enumerating or probing is reported as locked, which errs toward
            // blocking the delete.
            return true;
        }

        return false;
    }

    public static bool IsEntryLockedForDelete(RegistryEntry entry)
    {
        if (!IsEntryEligibleForLockCheck(entry))
        {
            return false;
        }

        // Directories go to the recursive child scan; anything else goes to the single-file DELETE
        // probe.
        return entry.FileType.IsDirectoryRepresentation() ?
            IsDirectoryLockedForDelete(entry.FilePath) :
            IsFileLockedForDelete(entry.FilePath);
    }

    public static bool IsLockedForAttributeRead(string path)
    {
        path = DataPathUtils.EnsureIsAbsolutePath(path);
        var readTestFileLock = new TestFileLock(path, FileAccess.FILE_READ_ATTRIBUTES, FileShare.Read);
        readTestFileLock.Test();

        return readTestFileLock.LockFailed;
    }

    public static bool IsLockedForAttributeWrite(string path)
    {
        path = DataPathUtils.EnsureIsAbsolutePath(path);
        var attributeWriteTestFileLock = new TestFileLock(path, FileAccess.FILE_WRITE_ATTRIBUTES, FileShare.Read);
        attributeWriteTestFileLock.Test();

        return attributeWriteTestFileLock.LockFailed;
    }

    public static bool IsFileLockedForMoveOrRename(string path)
    {
        path = DataPathUtils.EnsureIsAbsolutePath(path);
        var deleteTestFileLock = new TestFileLock(
            lockedPath: path,
            fileAccess: (FileAccess)ACCESS_MASK.DELETE,
            fileShare: FileShare.Read | FileShare.Write | FileShare.Delete);

        deleteTestFileLock.Test();

        return deleteTestFileLock.LockFailed;
    }

    /// <summary>
    /// The path is used as given, because callers pass paths from Directory.EnumerateFiles under an
    /// already absolute root. FileShare.None makes the open fail if any conflicting handle is open.
    /// </summary>
    private static bool IsFileHeldOpen(string path)
    {
        var readTestFileLock = new TestFileLock(
            lockedPath: path,
            fileAccess: FileAccess.FILE_GENERIC_READ,
            fileShare: FileShare.None);
        readTestFileLock.Test();

        return readTestFileLock.LockFailed;
    }

    public static bool IsDirectoryLockedForMoveOrRename(string path)
    {
        try
        {
            path = DataPathUtils.EnsureIsAbsolutePath(path);

            if (!IsFileSystemEntryEligibleForLockCheck(path))
            {
                return false;
            }


            // Directory moves test each descendant file for open handles, whereas a single-file
            // move uses the DELETE-access probe.
            foreach (string childFile in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                if (IsFileSystemEntryEligibleForLockCheck(childFile) && IsFileHeldOpen(childFile))
                {
                    return true;
                }
            }
        }
        catch
        {
            return true;
        }

        return false;
    }

    public static bool IsEntryLockedForMoveOrRename(RegistryEntry entry)
    {
        if (!IsEntryEligibleForLockCheck(entry))
        {
            return false;
        }

        return entry.FileType.IsDirectoryRepresentation() ?
            IsDirectoryLockedForMoveOrRename(entry.FilePath) :
            IsFileLockedForMoveOrRename(entry.FilePath);
    }

    /// <summary>
    /// Both tests must pass. The registry entry must be a non-placeholder, hydrated or pinned, and
    /// the path on disk must also qualify.
    /// </summary>
    public static bool IsEntryEligibleForLockCheck(RegistryEntry? entry)
    {
        return entry != null
            && (!Placeholder.IsPlaceholder(entry.FilePath) || entry.IsHydrated || entry.IsPinned)
            && IsFileSystemEntryEligibleForLockCheck(entry!.FilePath);
    }

    public static bool IsFileSystemEntryEligibleForLockCheck(string path)
    {
        if (_fakeDeleteLockFailed != null)
        {
            return (bool)_fakeDeleteLockFailed;
        }

        string absolutePath = DataPathUtils.EnsureIsAbsolutePath(path);
        // Missing paths are ineligible, so callers report them as not locked.
        if (!Path.Exists(absolutePath))
        {
            return false;
        }

        if (!Placeholder.IsPlaceholder(absolutePath))
        {
            return true;
        }

        // A placeholder is probed only if it is hydrated or pinned, including a pin inherited from
        // a parent; otherwise the probe is skipped.
        Placeholder placeholder = Placeholder.FromEntry(absolutePath);
        return placeholder.IsHydrated || placeholder.IsPinned || placeholder.IsPinnedInherit;
    }

    /// <summary>
    /// Passing null has the same effect as ResetFakeLocks.
    /// </summary>
    public static void FakeLockedForDelete(bool? isLocked)
    {
        _fakeDeleteLockFailed = isLocked;
    }

    public static void ResetFakeLocks()
    {
        _fakeDeleteLockFailed = null;
    }
}
