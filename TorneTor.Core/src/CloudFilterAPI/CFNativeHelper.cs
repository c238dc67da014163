using TorneTor.FileSystem.Util;
using TorneTor.Utils;
using log4net;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI;

/// <summary>
/// Opens native handles with only the access each task needs. Every *AndDo method closes its handle
/// after the action returns or throws.
/// </summary>
public static class CFNativeHelper
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(CFNativeHelper));

    public static WIN32_FIND_DATA GetFindData(string filePath)
    {
        // FindFirstFile with toplevel path and FIND_FIRST_EX_ON_DISK_ENTRIES_ONLY.
        using var findTopLevel = Kernel32.FindFirstFileEx(filePath, Kernel32.FINDEX_INFO_LEVELS.FindExInfoStandard, out WIN32_FIND_DATA findData,
            Kernel32.FINDEX_SEARCH_OPS.FindExSearchNameMatch, IntPtr.Zero, Kernel32.FIND_FIRST.FIND_FIRST_EX_ON_DISK_ENTRIES_ONLY);
        return findData;
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static void ObtainAttributeWriteHandleAndDo(string filePath, Action<HFILE> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // From MSDN.
        // To modify attributes or other metadata only and bypass read restrictions, set
        // dwDesiredAccess to 0 and use the CreateFile function
        ObtainHandleAndDo<object?>(
            filePath,
            (handle) =>
            {
                action(handle);
                return null;
            },
            access: Kernel32.FileAccess.FILE_WRITE_ATTRIBUTES,
            fileShare: FileShare.None,
            caller);
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static void ObtainAttributeReadHandleAndDo(string filePath, Action<HFILE> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // From MSDN.
        // A file or directory handle that can be used with the handle-based functions
        // such as GetFileAttributesByHandle and NtQueryInformationByHandle can be obtained
        // by calling CreateFile with
        // desired access permissions equal to any one of File_Read_Attribute,Synchronize with
        // FILE_FLAG_OPEN_REPARSE_POINT.
        // For a non-symbolic link file or directory, the call practically requires no access as well, specify 0.
        ObtainHandleAndDo<object?>(
            filePath,
            (handle) =>
            {
                action(handle);
                return null;
            },
            access: Kernel32.FileAccess.FILE_READ_ATTRIBUTES,
            fileShare: FileShare.Read,
            caller);
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static T ObtainAttributeReadHandleAndDo<T>(string filePath, Func<HFILE, T> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // From MSDN.
        // A file or directory handle that can be used with the handle-based functions
        // such as GetFileAttributesByHandle and NtQueryInformationByHandle can be obtained
        // by calling CreateFile with
        // desired access permissions equal to any one of File_Read_Attribute,Synchronize with
        // FILE_FLAG_OPEN_REPARSE_POINT.
        // For a non-symbolic link file or directory, the call practically requires no access as well, specify 0.
        return ObtainHandleAndDo(
            filePath,
            action,
            access: Kernel32.FileAccess.FILE_READ_ATTRIBUTES,
            fileShare: FileShare.Read,
            caller);
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static void ObtainReadDataHandleAndDo(string filePath, Action<HFILE> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        ObtainHandleAndDo<object?>(
            filePath,
            (handle) =>
            {
                action(handle);
                return null;
            },
            access: Kernel32.FileAccess.FILE_READ_DATA,
            fileShare: FileShare.Read,
            caller);
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static void ObtainWriteDataHandleAndDo(string filePath, Action<HFILE> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // From MSDN.
        // In addition to what has been mentioned above, the sync client must always check the file's
        // attributes or reparse tag to identify if the file is a placeholder by itself or is entirely hydrated —
        // a file with offline attribute is also a placeholder.
        // If it is a hydrated placeholder, the sync client MUST open the file with
        // FILE_WRITE_ATTRIBUTES and clear the FILE_ATTRIBUTE_OFFLINE flag to remove the file's attribute and prevent it from being treated a dehydrated placeholder.
        // (The MSDN implicitly also recommends opening with FILE_SHARE_NONE, though this is not explicitly stated)
        ObtainHandleAndDo<object?>(
            filePath,
            (handle) =>
            {
                action(handle);
                return null;
            },
            access: Kernel32.FileAccess.FILE_WRITE_DATA,
            fileShare: FileShare.None,
            caller);
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static void ObtainWriteDACHandleAndDo(string filePath, Action<HFILE> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        ObtainHandleAndDo<object?>(
            filePath,
            (handle) =>
            {
                action(handle);
                return null;
            },
            access: (Kernel32.FileAccess)ACCESS_MASK.WRITE_DAC,
            fileShare: FileShare.None,
            caller);
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static void ObtainCloudFilterOpLockHandleAndDo(string filePath, CF_OPEN_FILE_FLAGS flags, Action<SafeHCFFILE> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // The oplock is disposed after the action, even when the action throws.
        using var oplock = OpLock.Create(filePath, flags);
        if (oplock.LockFailed)
        {
            // The message names the calling member, and LockResult becomes the exception's
            // HResult.
            throw new CloudFilterException(caller + " failed to create oplock on \"" + Obfuscator.Path(filePath) + "\".", oplock.LockResult);
        }

        action(oplock.Handle);
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    private static T ObtainHandleAndDo<T>(
        string path,
        Func<HFILE, T> action,
        Kernel32.FileAccess access,
        FileShare fileShare,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // A missing path raises FileNotFoundException before any native call. If the path
        // disappears between this check and the open, the invalid-handle path below handles it.
        if (!Path.Exists(path))
        {
            throw new FileNotFoundException("File or directory not found", Obfuscator.Path(path));
        }
        // The handle lives only for the action. Anything that keeps it past this call holds a
        // closed handle.
        using var win32Handle = ObtainHandle(path, access, fileShare);

        CheckHandleAndThrowIfInvalid(path, caller, win32Handle);

        return action(win32Handle);
    }

    private static void CheckHandleAndThrowIfInvalid(string path, string caller, Kernel32.SafeHFILE win32Handle)
    {
        // .IsInvalid returns true when the handle is null,
        //   NULL, or INVALID_HANDLE_VALUE (-1)
        if (!win32Handle.IsInvalid)
        {
            return;
        }

        // The last error is read before logging, because logging could overwrite the thread's last
        // Win32 error.
        Win32Error lastError = GetLastErrorForInvalidHandle();
        _logger.Debug($"Failed to obtain file handle ({caller}) on \"{Obfuscator.Path(path)}\": {lastError}");

        throw lastError.GetException();
    }

    private static Win32Error GetLastErrorForInvalidHandle()
    {
        Win32Error lastError = Kernel32.GetLastError();
        // The handle is invalid, but no error was recorded. Report it as an invalid handle.
        if (lastError.Succeeded)
        {
            // A handle that is invalid with no error recorded still leads to a thrown exception.
            return Win32Error.ERROR_INVALID_HANDLE;
        }

        return lastError;
    }

    /// <exception cref="CloudFilterException"> when file cannot be accessed.</exception>
    public static Kernel32.SafeHFILE ObtainHandle(string path, Kernel32.FileAccess access, FileShare fileShare)
    {
        if (!Path.Exists(path))
        {
            throw new FileNotFoundException("File or directory not found", Obfuscator.Path(path));
        }
        // For files, the attributes read from the path are passed on as the CreateFile flags.
        FileFlagsAndAttributes flags = Kernel32.GetFileAttributes(path);
        if (flags.HasFlag(FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY))
        {
            // Directories ignore the requested share mode and always share Read. They also get
            // listing access and only backup semantics, which opening a directory requires.
            fileShare = FileShare.Read;
            access |= Kernel32.FileAccess.FILE_LIST_DIRECTORY;
            flags = FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS;
        }

        return Kernel32.CreateFile(path, access, fileShare, null, System.IO.FileMode.Open, flags);
    }

    /// <summary>
    /// The caller owns and must dispose the returned handle. Its validity is not checked here.
    /// </summary>
    public static Kernel32.SafeHFILE ObtainDirectoryListingHandle(string directoryPath)
    {
        var access = Kernel32.FileAccess.FILE_LIST_DIRECTORY;
        // Note that FileShare cannot be 0 because delete of local file system's IntermediateDirectory would not be possible.
        var fileShare = FileShare.ReadWrite | FileShare.Delete;

        // BACKUP_SEMANTICS is required to open a directory handle.
        var flags = FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS;

        return Kernel32.CreateFile(directoryPath, access, fileShare, null, System.IO.FileMode.Open, flags);
    }
}
