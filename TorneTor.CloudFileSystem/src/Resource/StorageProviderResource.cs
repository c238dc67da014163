/*
 * Implements sync-root operations through the WinRT StorageProviderSyncRootManager for
 * registering, unregistering by ID and info lookups, and through the Win32 cloud filter API for
 * unregistering by path and checking registration. Each register or unregister call does its work
 * synchronously, then returns a short cancellable delay. The registration check compares the sync
 * root file ID reported by the cloud filter API with the directory's own file index, so a path
 * that only lies inside a sync root reports false.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TorneTor.Common.Utils;
using TorneTor.Utils;
using log4net;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;
using static Vanara.PInvoke.Kernel32;
using Vanara.InteropServices;
using Windows.Storage.Provider;


namespace TorneTor.CloudFileSystem.Resource;

public class StorageProviderResource : IStorageProviderResource
{
    /// <summary>
    /// The 100 ms wait runs after the register or unregister has already happened, so cancelling
    /// the token only cancels the returned task and does not undo the registration.
    /// </summary>
    private const int SHELL_CACHE_INVALIDATE_WAIT_DELAY_MS = 100;
    
    private static readonly ILog _logger = LogManager.GetLogger(typeof(StorageProviderResource));
    public Task RegisterAsync(StorageProviderSyncRootInfo syncRootInfo, CancellationToken cToken)
    {
        StorageProviderSyncRootManager.Register(syncRootInfo);
        return Task.Delay(SHELL_CACHE_INVALIDATE_WAIT_DELAY_MS, cToken);  // and all that to fix shell slowness
    }
    
    public Task UnregisterAsync(string syncRootId, CancellationToken cToken)
    {
        StorageProviderSyncRootManager.Unregister(syncRootId);
        return Task.Delay(SHELL_CACHE_INVALIDATE_WAIT_DELAY_MS, cToken);  // and all that to fix shell slowness

    }

    public Task UnregisterByPathAsync(string syncRootPath, CancellationToken cToken)
    {
        // ThrowIfFailed turns a failing HRESULT into an exception thrown during the call itself,
        // before the delay task exists, so callers see it on invocation rather than on await.
        CfUnregisterSyncRoot(syncRootPath).ThrowIfFailed();
        return Task.Delay(SHELL_CACHE_INVALIDATE_WAIT_DELAY_MS, cToken); // and all that to fix shell slowness
    }
    
    public async Task<StorageProviderSyncRootInfo> GetSyncRootInformationForFolder(string syncDirFolderPath)
    {
        // The WinRT lookup takes a folder object rather than a path, so the path is resolved
        // first; this step ignores cancellation.
        var syncFolder = await WinRTUtils.GetStorageFolderAsync(syncDirFolderPath, CancellationToken.None);
        return StorageProviderSyncRootManager.GetSyncRootInformationForFolder(syncFolder);
    }
    
    public StorageProviderSyncRootInfo GetSyncRootInformationForId(string syncRootId)
    {
        return StorageProviderSyncRootManager.GetSyncRootInformationForId(syncRootId);
    }
    
    /// <summary>
    /// Check if the directory is a registered sync root.
    /// </summary>
    public bool IsSyncRootRegisteredWin32(string syncRootPath)
    {
        var size      = Marshal.SizeOf<CF_SYNC_ROOT_BASIC_INFO>();
        // The buffer is exactly one basic-info struct, and the using declaration frees it on every
        // return path.
        using var ptr = (SafeHGlobalHandle)Marshal.AllocHGlobal(size);
        
        // The reported info belongs to the sync root containing the path, which may be an
        // ancestor. Any failure is logged at debug level and treated as not registered.
        var result = CfGetSyncRootInfoByPath(syncRootPath, CF_SYNC_ROOT_INFO_CLASS.CF_SYNC_ROOT_INFO_BASIC, ptr, (uint)size, out _);
        if (result.Failed)
        {
            _logger.Debug($"Failed to get sync root info via Win32 API @ '{Obfuscator.Path(syncRootPath)}': {result}");
            return false;
        }
        
        var cfBasicSyncRoot = ptr.ToStructure<CF_SYNC_ROOT_BASIC_INFO>();

        // The directory's own file ID is needed because the info above may describe an enclosing
        // root.
        if (!TryGetDirectoryFileId(syncRootPath, out long directoryFileId))
        {
            return false;
        }
        
        var syncRootFileId = cfBasicSyncRoot.SyncRootFileId;
        
        // For example, a subfolder of a registered root gets the root's ID here, which differs
        // from its own, so it falls through to false.
        if (syncRootFileId == directoryFileId)
        {
            return true;
        }
        
        _logger.Debug($"Directory is below a sync root but not a sync root itself @ '{Obfuscator.Path(syncRootPath)}'");
        return false;
    }
    
    /// <summary>
    /// Get the NTFS file ID (64-bit unique identifier) of a directory
    /// </summary>
    private static bool TryGetDirectoryFileId(string directoryPath, out long fileId)
    {
        try
        {
            // FILE_FLAG_BACKUP_SEMANTICS is needed to open a directory. Only attribute-read access
            // is requested, and all share modes are allowed, so other open handles do not block
            // the open.
            using var directoryHandle = CreateFile(
                directoryPath,
                Kernel32.FileAccess.FILE_READ_ATTRIBUTES,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                null,
                FileMode.Open,
                FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS
            );
            
            // An invalid handle throws here and is caught below, so failing to open the directory
            // becomes a false result.
            Win32Error.ThrowLastErrorIfInvalid(directoryHandle);

            BY_HANDLE_FILE_INFORMATION fileInfo;
            
            Win32Error.ThrowLastErrorIfFalse(GetFileInformationByHandle(directoryHandle, out fileInfo));
            
            // The low half is unsigned and is zero-extended, so high 0x1 and low 0x2 give
            // 0x100000002.
            fileId = ((long)fileInfo.nFileIndexHigh << 32) | fileInfo.nFileIndexLow;
            return true;
        }
        catch (Exception e)
        {
            _logger.Warn($"Failed to read the file id of the directory @ '{Obfuscator.Path(directoryPath)}'", e);
            
            // On failure the ID is zero, so callers must rely on the false return rather than the
            // value.
            fileId = 0;
            return false;
        }
    }
}
