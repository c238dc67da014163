/*
 * Groups sync-root registration, unregistration and lookup behind one interface, mixing the WinRT
 * sync-root manager with Win32 cloud filter calls; registration and unregistration are
 * asynchronous and take a cancellation token.
 */
using Windows.Storage.Provider;

namespace TorneTor.CloudFileSystem.Resource;

public interface IStorageProviderResource
{
    Task RegisterAsync(StorageProviderSyncRootInfo syncRootInfo, CancellationToken cToken);
    Task UnregisterAsync(string syncRootId, CancellationToken cToken);
    Task UnregisterByPathAsync(string syncRootPath, CancellationToken cToken);
    Task<StorageProviderSyncRootInfo> GetSyncRootInformationForFolder(string syncDirFolderPath);
    StorageProviderSyncRootInfo GetSyncRootInformationForId(string syncRootId);
    bool IsSyncRootRegisteredWin32(string syncRootPath);
}
