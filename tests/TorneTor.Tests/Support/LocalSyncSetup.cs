using System.Configuration;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Web;
using Ninject;
using Ninject.Modules;
using TorneTor.CloudFilterAPI;
using TorneTor.CloudFilterAPI.Shell;
using TorneTor.Model.Registry;
using TorneTor.Resource.Cleanup;
using TorneTor.Resource.InitialSync;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Tenants;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Service;
using TorneTor.Service.Dispatching;
using TorneTor.Utils;
using Vanara.PInvoke;

namespace TorneTor.Tests.Support;

/// <summary>
/// A signed-in engine whose sync is started as <see cref="Core.StartAsync"/> starts it: the sync root
/// (an administrator's sync and data folders in the test's temporary folder) through
/// <see cref="ICloudFilterResource.InitAsync"/>, the initial sync, the tenant sync and the user services.
/// Windows' part of the Cloud Filter API is the CldApi stand-in (<see cref="CldApiHost"/>).
/// Dispose stops it as <see cref="Core.Stop"/> does.
/// </summary>
public sealed class LocalSyncSetup : IDisposable
{
    private readonly ServerFixture _server;
    private bool _servicesStarted;

    private LocalSyncSetup(ServerFixture server, INinjectModule[] testSeams)
    {
        _server = server;
        // The shell's registration of the sync root goes through WinRT (StorageFolder), which only
        // Windows has; the program's own setting for registering through the Cloud Filter API alone.
        ConfigurationManager.AppSettings["registerSyncProviderWithShell"] = "false";
        Engine = new TestKernel();
        SyncDir = Path.Combine(Engine.DataDirectory, "Sync");
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_OVERRIDE_BASE_DIR_PATH, SyncDir);
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath("DataDirPath", Path.Combine(Engine.DataDirectory, "Data"));
        DataPathUtils.Load();
        Kernel = new StandardKernel([.. TestKernel.EngineModules(), new HostSeamsModule(), new LocalSyncSeamsModule(), .. testSeams]);
    }

    public TestKernel Engine { get; }

    public OAuthInfo Tokens { get; private set; } = null!;

    public string UserId => Tokens.UserId;

    public string SyncDir { get; }

    /// <summary>
    /// The engine's modules, <see cref="HostSeamsModule"/> and <see cref="LocalSyncSeamsModule"/>.
    /// </summary>
    public IKernel Kernel { get; }

    public T Get<T>() => Kernel.Get<T>();

    /// <summary>
    /// Signs a new user in and starts the sync; with <paramref name="startServices"/> false the user
    /// services (polling, uploads) are not started, so only what a test calls runs.
    /// <paramref name="testSeams"/> rebind further host seams for a test; <paramref name="beforeStart"/>
    /// gets the sync folder (created) to leave there what an earlier run left.
    /// </summary>
    public static async Task<LocalSyncSetup> StartAsync(ServerFixture server, bool startServices = true,
        Action<string>? beforeStart = null, params INinjectModule[] testSeams)
    {
        var sync = new LocalSyncSetup(server, testSeams);
        try
        {
            await sync.Get<IPersistenceResource>().InitializeDbPersistenceAsync(sync.Engine.DatabasePath, CancellationToken.None);
            sync.Tokens = await sync.SignInAsync();

            Directory.CreateDirectory(sync.SyncDir);
            beforeStart?.Invoke(sync.SyncDir);
            // As the tray before the engine's start (AppCore).
            sync.Get<ISettingsResource>().LoadSettings();
            sync.Get<ILocalCleanupResource>().EnqueueObsoleteFoldersForDeletionInBackground(false, CancellationToken.None);
            await sync.Get<ICloudFilterResource>().InitAsync(CancellationToken.None);
            await sync.Get<IInitialSyncResource>().RunInitialSync(CancellationToken.None);
            if (await sync.Get<IUserResource>().HasActiveUserAsync(CancellationToken.None))
            {
                await sync.Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);
            }
            if (startServices)
            {
                await sync.Get<IUserServices>().StartAsync(CancellationToken.None);
                sync._servicesStarted = true;
            }
            return sync;
        }
        catch
        {
            sync.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Signs a new e-mail in as <see cref="SignIn.SignInAsync"/> does, with this kernel.
    /// </summary>
    private async Task<OAuthInfo> SignInAsync()
    {
        string email = $"user-{Guid.NewGuid():N}@example.test";
        var handler = (SocketsHttpHandler)HttpClientSettings.CreateDefaultSocketSettings();
        handler.AllowAutoRedirect = false;
        using HttpClient client = new(handler);
        using var response = await client.GetAsync(Get<OAuthClientConfiguration>().GetLoginPageUriWithMail(email));
        string code = HttpUtility.ParseQueryString(response.Headers.Location!.Query)["code"]!;

        OAuthInfo tokens = await Get<IOAuthTokenProvider>().GetOAuthTokenForCodeAsync(code, CancellationToken.None);
        await Get<ILoginResource>().LoginAsync(tokens, CancellationToken.None);
        return tokens;
    }

    /// <summary>
    /// Calls a document-API route as the signed-in user (through /_test/as); returns its JSON.
    /// </summary>
    public Task<JsonElement> CallAsync(HttpMethod method, string route, object? body = null)
    {
        return _server.CallAsync(method, $"/_test/as/{UserId}{route}", body);
    }

    /// <summary>
    /// A new collection of the user on the server; returns its id.
    /// </summary>
    public async Task<string> CreateCollectionAsync(string name)
    {
        JsonElement collection = await CallAsync(HttpMethod.Post, "/collections", new { Name = name });
        return collection.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// A new document of the user (or of <paramref name="asUserId"/>) in the collection's root on the
    /// server; returns its id.
    /// </summary>
    public async Task<string> UploadDocumentAsync(string collectionId, string name, string content, string? asUserId = null)
    {
        using HttpClient client = new(HttpClientSettings.CreateDefaultSocketSettings());
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", name);
        form.Add(new StringContent(name), "name");
        form.Add(new StringContent(collectionId), "collection");
        using var response = await client.PostAsync($"{_server.BaseUrl}/_test/as/{asUserId ?? UserId}/documents", form);
        string answer = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, answer);
        return JsonDocument.Parse(answer).RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The document's state on the server.
    /// </summary>
    public Task<JsonElement> GetDocumentAsync(string documentId) => CallAsync(HttpMethod.Get, $"/documents/{documentId}");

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

    /// <summary>
    /// Polls <paramref name="condition"/> until it holds or the time is up; returns its last answer.
    /// </summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            if (await condition())
            {
                return true;
            }
            if (DateTime.UtcNow > until)
            {
                return false;
            }
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        try
        {
            if (_servicesStarted)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                Get<IUserServices>().Stop(timeout.Token).GetAwaiter().GetResult();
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
        finally
        {
            ConfigurationManager.AppSettings["registerSyncProviderWithShell"] = "true";
            Engine.Dispose();
        }
    }
}

/// <summary>
/// The host seams the sync start reaches beyond <see cref="HostSeamsModule"/>: the COM dispatcher,
/// which runs shell and WinRT calls on a WPF dispatcher thread (WindowsBase, only on Windows), and
/// the storage tracker of offline changes (WinRT StorageLibraryChangeTracker) and the shell's item
/// states (WinRT StorageProviderItemProperties). A WinRT call off Windows leaves a half-made WinRT
/// module whose finalizer ends the process, so none is made.
/// </summary>
public sealed class LocalSyncSeamsModule : NinjectModule
{
    public override void Load()
    {
        Rebind<ICOMDispatchingService>().To<TestCOMDispatchingService>().InSingletonScope();
        Rebind<IStorageTrackerResource>().To<TestStorageTrackerResource>();
        Rebind<ICustomPlaceholderState>().To<TestCustomPlaceholderState>().InSingletonScope();
    }
}

/// <summary>
/// Runs what is dispatched on the caller's thread.
/// </summary>
public sealed class TestCOMDispatchingService : ICOMDispatchingService
{
    public bool IsPaused => false;

    public void Dispatch(Action action) => action();

    public Task DispatchAsync(Func<CancellationToken, Task> action, CancellationToken cToken) => action(cToken);

    public Task<T> DispatchAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cToken) => action(cToken);

    public Task InitializeAsync(CancellationToken cToken) => Task.CompletedTask;

    public void StartService()
    {
    }

    public Task StopServiceAsync(CancellationToken cToken) => Task.CompletedTask;

    public Task PauseAndWaitPausedAsync(CancellationToken cToken) => Task.CompletedTask;

    public bool ResumeService() => true;

    public void RequestRun(string caller = null!)
    {
    }

    public void RequestRunAndWaitCompleted(CancellationToken cToken)
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// A new sync folder: no changes were made while the program was not running.
/// </summary>
public sealed class TestStorageTrackerResource : IStorageTrackerResource
{
    public Task<bool> FlushTrackerEventsForDirectoryAsync(string dirPath, CancellationToken cToken) => Task.FromResult(true);
}

/// <summary>
/// Keeps the item states the engine hands to the shell, by full path; the check of the states'
/// icons and messages at start is the engine's own.
/// </summary>
public sealed class TestCustomPlaceholderState(CustomPlaceholderState engineStates) : ICustomPlaceholderState
{
    private readonly Dictionary<string, IconStatus> _states = new();

    public IconStatus? StateOf(string fullPath)
    {
        lock (_states)
        {
            return _states.TryGetValue(fullPath, out var state) ? state : null;
        }
    }

    public void PrepareCustomStates() => engineStates.PrepareCustomStates();

    public Task SetFileStatesAsync(CustomPlaceholderStateInfo status, string placeHolderPath, CancellationToken cToken) => SetAsync(status, placeHolderPath);

    public Task SetFolderStatesAsync(CustomPlaceholderStateInfo status, string placeHolderPath, CancellationToken cToken) => SetAsync(status, placeHolderPath);

    private Task SetAsync(CustomPlaceholderStateInfo status, string placeHolderPath)
    {
        lock (_states)
        {
            _states[DataPathUtils.EnsureIsAbsolutePath(placeHolderPath)] = status.Status;
        }
        return Task.CompletedTask;
    }
}
