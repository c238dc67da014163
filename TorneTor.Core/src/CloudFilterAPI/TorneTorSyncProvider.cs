/*
 * Connects one sync root to the Windows Cloud Filter API and reports the provider's status for it.
 * Init stores the path, loads the shared callback table from CloudFilterCallbackStore, connects
 * with it, and then prepares custom placeholder states. Dispose unloads the callbacks and then
 * disconnects. Status updates and queries go through the connection key returned by the connect
 * call, and when there is no key they do nothing or report disconnected.
 */
using TorneTor.CloudFilterAPI.Shell;
using TorneTor.Utils;
using log4net;
using Ninject;
using Ninject.Syntax;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI;

public sealed class TorneTorSyncProvider : ITorneTorSyncProvider
{
    /// <summary>
    /// CF_CONNECT_FLAG_NONE is zero, so the value is just the two REQUIRE flags.
    /// </summary>
    private const CF_CONNECT_FLAGS CONNECT_FLAGS = CF_CONNECT_FLAGS.CF_CONNECT_FLAG_NONE
        | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO // Pass the requesting process info to the sync engine
        | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH; // Make sure that full path is available in Callback Info.

    private readonly ILog _logger = LogManager.GetLogger(typeof(TorneTorSyncProvider));
    private readonly IResolutionRoot _resolutionRoot;
    private readonly ICustomPlaceholderState _customPlaceholderState;

    /// <summary>
    /// Set only after a successful connect and cleared only after a successful disconnect.
    /// </summary>
    private CF_CONNECTION_KEY? _syncRootConnectionKey = null;
    private string? _syncRootPath = null;
    public bool IsConnected { get; private set; }

    public TorneTorSyncProvider(
        IResolutionRoot resolutionRoot,
        ICustomPlaceholderState customStateHandler)
    {
        _resolutionRoot = resolutionRoot;
        _customPlaceholderState = customStateHandler;
    }

    /// <summary>
    /// Method expects a fully initialized SyncRoot with Map In Sync Root already stored.
    /// </summary>
    public void Init(string syncRootPath)
    {
        _syncRootPath = syncRootPath;

        // With an empty path this returns without connecting, but custom states are still
        // prepared.
        ConnectSyncRoot();

        // This will make the Explorer show our states (files icons etc.)
        // even when the FilterDriver is offline.
        _customPlaceholderState.PrepareCustomStates();
    }

    public void Dispose()
    {
        // Callbacks are unloaded before the disconnect call. Unloading does nothing if they were
        // never loaded.
        DisposeEndpoints();
        DisconnectSyncRoot();
    }

    public void SetProviderStatus(CF_SYNC_PROVIDER_STATUS status)
    {
        // When there is no connection, the status change is dropped without notice.
        if (!_syncRootConnectionKey.HasValue)
        {
            return;
        }

        try
        {
            CfUpdateSyncProviderStatus(_syncRootConnectionKey.Value, status).ThrowIfFailed();
            
        }
        catch (Exception e)
        {
            _logger.Warn("Failed to set sync provider status", e);
        }
    }

    /// <summary>
    /// There are three outcomes: DISCONNECTED when there is no connection, the queried status, or
    /// null when the query itself fails.
    /// </summary>
    public CF_SYNC_PROVIDER_STATUS? GetProviderStatus()
    {
        if (!_syncRootConnectionKey.HasValue)
        {
            return CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_DISCONNECTED;
        }
        try
        {
            CfQuerySyncProviderStatus(_syncRootConnectionKey.Value, out var status).ThrowIfFailed();
            return status;
        }
        catch (Exception e)
        {
            _logger.Warn("Failed to get sync provider status", e);
            return null;
        }
    }

    private void DisposeEndpoints()
    {
        CloudFilterCallbackStore.UnloadCallbacks();
    }

    private void ConnectSyncRoot()
    {
        if (string.IsNullOrEmpty(_syncRootPath))
        {
            _logger.Debug("Not connecting to sync root. The sync root was not initialized.");
            return;
        }
        // Initialize CloudFilterCallbackStore before connecting
        CloudFilterCallbackStore.LoadCallbacks(_resolutionRoot, _syncRootPath);

        // CallbackTable is non-null here because LoadCallbacks has just built it, ending in
        // CF_CALLBACK_REGISTRATION_END. Loading twice without an unload in between throws
        // InvalidOperationException.
        HRESULT result = CfConnectSyncRoot(_syncRootPath, CloudFilterCallbackStore.CallbackTable, IntPtr.Zero, CONNECT_FLAGS, out CF_CONNECTION_KEY connectionKey);

        if (result.Failed)
        {
            // The callbacks stay loaded after this throw, and Dispose still unloads them.
            throw new CloudFilterException("Connecting the sync root failed", result);
        }

        _syncRootConnectionKey = connectionKey;
        IsConnected = true;
        _logger.Debug("Successfully connected sync root '" + Obfuscator.Path(_syncRootPath) + "'");
    }

    private void DisconnectSyncRoot()
    {
        if (!_syncRootConnectionKey.HasValue)
        {
            _logger.Debug("Not disconnecting from sync root. The sync root was never connected.");
            return;
        }

        HRESULT result = CfDisconnectSyncRoot(_syncRootConnectionKey.Value);
        // On failure the key and IsConnected are kept, so a later Dispose tries to disconnect
        // again.
        if (result.Failed)
        {
            _logger.Debug($"Failed to disconnect from sync root: {result}");
            return;
        }

        _syncRootConnectionKey = null;
        IsConnected = false;
        _logger.Debug($"Disconnected from sync root: {result}");
    }
}
