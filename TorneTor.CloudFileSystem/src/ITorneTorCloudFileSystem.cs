/*
 * Declares the provider's lifecycle and sync-root operations: cancellable initialization and
 * cleanup, unregistering a sync root by ID through WinRT or by path through Win32, and looking up
 * WinRT sync-root info for a path.
 */
using Windows.Storage.Provider;

namespace TorneTor.CloudFileSystem;

public interface ITorneTorCloudFileSystem
{
    uint CldAPIVersion { get; }
    Task InitProviderAsync(CloudProviderSettings providerSettings, CancellationToken cToken);
    Task CleanupProviderAsync(CancellationToken cToken);
    Task UnregisterSyncRootViaWinRTAsync(string syncRootId, CancellationToken cToken);
    Task<bool> UnregisterSyncRootViaWin32ByPathAsync(string syncRootPath, CancellationToken cToken);
    Task<StorageProviderSyncRootInfo?> GetWinRTSyncRootInfoByPathAsync(string syncDir, bool suppressError = false);
}
