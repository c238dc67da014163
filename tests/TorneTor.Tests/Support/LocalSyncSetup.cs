using System.Configuration;
using System.Text.Json;
using Ninject;
using Ninject.Modules;
using TorneTor.CloudFilterAPI;
using TorneTor.Resource.Cleanup;
using TorneTor.Resource.InitialSync;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Tenants;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Service;
using TorneTor.Utils;
using Vanara.PInvoke;

namespace TorneTor.Tests.Support;

/// <summary>
/// A signed-in engine whose sync is started as <see cref="Core.StartAsync"/> starts it: the sync root
/// (an administrator's sync and data folders in the test's temporary folder) through
/// <see cref="ICloudFilterResource.InitAsync"/>, the initial sync, the tenant sync and the user services.
/// Windows' part of the Cloud Filter API is the CldApi stand-in (<see cref="CldApiHost"/>); the
/// shell's registration of the sync root goes through WinRT (StorageFolder), which only Windows has,
/// so the program's own setting registers it through the Cloud Filter API alone
/// (registerSyncProviderWithShell off). Dispose stops it as <see cref="Core.Stop"/> does.
/// </summary>
public sealed class LocalSyncSetup : IDisposable
{
    private readonly ServerFixture _server;
    private readonly AppSettingsScope _settings = new AppSettingsScope().Set("registerSyncProviderWithShell", "false");
    private readonly bool _startServices;
    private bool _servicesStarted;

    private LocalSyncSetup(ServerFixture server, bool startServices, INinjectModule[] testSeams)
    {
        _server = server;
        _startServices = startServices;
        Engine = new TestKernel(testSeams);
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath("DataDirPath", Path.Combine(Engine.DataDirectory, "Data"));
        SyncDir = Engine.SetSyncDirectoryByPolicy();
    }

    /// <summary>
    /// The machine (registry, data folder) and its kernel: the engine's modules,
    /// <see cref="HostSeamsModule"/> and the test's seams.
    /// </summary>
    public TestKernel Engine { get; }

    public OAuthInfo Tokens { get; private set; } = null!;

    public string UserId => Tokens.UserId;

    public string SyncDir { get; }

    public T Get<T>() => Engine.Get<T>();

    /// <summary>
    /// Signs a new user in and starts the sync; with <paramref name="startServices"/> false the user
    /// services (polling, uploads) are not started (<see cref="StartUserServicesAsync"/> starts them),
    /// so only what a test calls runs. <paramref name="beforeStart"/> gets the signed-in setup with
    /// its sync folder (created) to put data on the server for the user or leave in the folder what
    /// an earlier run left. <paramref name="testSeams"/> rebind further host seams for a test.
    /// </summary>
    public static async Task<LocalSyncSetup> StartAsync(ServerFixture server, bool startServices = true,
        Func<LocalSyncSetup, Task>? beforeStart = null, params INinjectModule[] testSeams)
    {
        var sync = new LocalSyncSetup(server, startServices, testSeams);
        try
        {
            await sync.Get<IPersistenceResource>().InitializeDbPersistenceAsync(sync.Engine.DatabasePath, CancellationToken.None);
            sync.Tokens = await sync.Engine.SignInAsync();

            Directory.CreateDirectory(sync.SyncDir);
            if (beforeStart != null)
            {
                await beforeStart(sync);
            }
            await sync.StartSyncAsync();
            return sync;
        }
        catch
        {
            sync.Dispose();
            throw;
        }
    }

    private async Task StartSyncAsync()
    {
        // As the tray before the engine's start (AppCore).
        Get<ISettingsResource>().LoadSettings();
        Get<ILocalCleanupResource>().EnqueueObsoleteFoldersForDeletionInBackground(false, CancellationToken.None);
        await Get<ICloudFilterResource>().InitAsync(CancellationToken.None);
        await Get<IInitialSyncResource>().RunInitialSync(CancellationToken.None);
        if (await Get<IUserResource>().HasActiveUserAsync(CancellationToken.None))
        {
            await Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);
        }
        if (_startServices)
        {
            await StartUserServicesAsync();
        }
    }

    /// <summary>
    /// Short service intervals, so the sync service's components run within a test.
    /// </summary>
    public static AppSettingsScope FastSyncServices()
    {
        return new AppSettingsScope().Set("syncServicesInterval", "100").Set("upstreamSyncDelay", "100").Set("fileSystemEventProcessingDelay", "100");
    }

    /// <summary>
    /// Starts the background services as the program does after the first sync.
    /// </summary>
    public async Task StartUserServicesAsync()
    {
        await Get<IUserServices>().StartAsync(CancellationToken.None);
        _servicesStarted = true;
    }

    private void StopSync()
    {
        if (_servicesStarted)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            Get<IUserServices>().Stop(timeout.Token).GetAwaiter().GetResult();
            _servicesStarted = false;
        }
        try
        {
            Get<ICloudFilterResource>().Cleanup();
        }
        catch (DllNotFoundException)
        {
            // The disconnect is done; only its log line fails: Vanara's HRESULT.ToString asks
            // kernel32 (FormatMessage) for the message text, which only Windows has.
        }
    }

    /// <summary>
    /// Stops the sync as Core.Stop does for the Cloud Filter, runs <paramref name="whileStopped"/>,
    /// then starts the sync again with a new kernel over the same data, as when the program starts
    /// again.
    /// </summary>
    public Task RestartAsync(Action? whileStopped = null)
    {
        StopSync();
        whileStopped?.Invoke();
        Engine.Restart();
        return StartSyncAsync();
    }

    /// <summary>
    /// A new collection of the user on the server; returns its id.
    /// </summary>
    public Task<string> CreateCollectionAsync(string name) => _server.CreateCollectionAsync(UserId, name);

    /// <summary>
    /// A new document of the user (or of <paramref name="asUserId"/>) in the collection's root on the
    /// server; returns its id.
    /// </summary>
    public Task<string> UploadDocumentAsync(string collectionId, string name, string content, string? asUserId = null)
        => _server.CreateDocumentAsync(asUserId ?? UserId, collectionId, name, content);

    /// <summary>
    /// The document's state on the server.
    /// </summary>
    public Task<JsonElement> GetDocumentAsync(string documentId) => _server.AsAsync(UserId, HttpMethod.Get, $"/documents/{documentId}");

    /// <summary>
    /// Lists the folders from the sync root down to <paramref name="path"/> as Explorer does
    /// (FETCH_PLACEHOLDERS through the host), so their placeholders exist; returns the full path.
    /// </summary>
    public string Open(params string[] path)
    {
        string current = SyncDir;
        CldApiHost.RaiseFetchPlaceholders(current);
        foreach (string part in path)
        {
            current = Path.Combine(current, part);
            if (Directory.Exists(current))
            {
                CldApiHost.RaiseFetchPlaceholders(current);
            }
        }
        Assert.True(Path.Exists(current), $"{current} missing; sync folder:\n{DataPathUtils.GetFullSyncDirectoryHierarchyAsString()}");
        return current;
    }

    public void Dispose()
    {
        try
        {
            StopSync();
        }
        finally
        {
            _settings.Dispose();
            Engine.Dispose();
        }
    }
}
