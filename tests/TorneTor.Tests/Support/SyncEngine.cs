using System.Configuration;
using Ninject;
using Ninject.Modules;
using TorneTor.CloudFilterAPI;
using TorneTor.Resource.InitialSync;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Tenants;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Service;
using TorneTor.Service.Dispatching;
using TorneTor.Utils;
using Vanara.PInvoke;

namespace TorneTor.Tests.Support;

/// <summary>
/// A signed-in engine whose sync folder is connected, started as <see cref="Core.StartAsync"/> starts
/// the sync: <see cref="ICloudFilterResource.InitAsync"/> (sync-root registration, watcher, Cloud
/// Filter connection), <see cref="IInitialSyncResource.RunInitialSync"/>, then
/// <see cref="ITenantSyncResource.SyncAllTenantsAsync"/>. The background services
/// (<see cref="IUserServices"/>) start only through <see cref="StartUserServicesAsync"/>.
/// An administrator has set the sync folder to a folder of the test (OverrideBaseDirPath);
/// the sync root is registered through the Win32 API (registerSyncProviderWithShell off: the shell's
/// WinRT registration needs a Windows desktop). Besides <see cref="HostSeamsModule"/> the COM
/// dispatcher (a WPF dispatcher loop) is replaced by one that runs the work on the caller's thread.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    private bool _servicesStarted;

    private SyncEngine(TestKernel machine)
    {
        Machine = machine;
        SyncDir = Path.Combine(machine.DataDirectory, "Sync");
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_OVERRIDE_BASE_DIR_PATH, SyncDir);
        DataPathUtils.Load();
        ConfigurationManager.AppSettings["registerSyncProviderWithShell"] = "false";
    }

    /// <summary>
    /// The machine: registry and data folder; the sign-in ran through its kernel.
    /// </summary>
    public TestKernel Machine { get; }

    /// <summary>
    /// The engine's kernel, started after the sign-in over the same data.
    /// </summary>
    public IKernel Kernel { get; private set; } = null!;

    public string SyncDir { get; }

    public OAuthInfo Tokens { get; private set; } = null!;

    public string UserId => Tokens.UserId;

    /// <summary>
    /// Signs a new user in, lets <paramref name="prepare"/> put data on the server for that user,
    /// then starts the sync.
    /// </summary>
    public static async Task<SyncEngine> StartAsync(Func<string, Task>? prepare = null)
    {
        var engine = new SyncEngine(new TestKernel());
        try
        {
            await engine.Machine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.Machine.DatabasePath, CancellationToken.None);
            engine.Tokens = await engine.Machine.SignInAsync();
            if (prepare != null)
            {
                await prepare(engine.UserId);
            }

            await engine.StartSyncAsync();
            return engine;
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    public T Get<T>()
    {
        return Kernel.Get<T>();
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
        return StartSyncAsync();
    }

    private async Task StartSyncAsync()
    {
        Kernel = new StandardKernel([.. TestKernel.EngineModules(), new HostSeamsModule(), new SyncHostSeamsModule()]);
        await Get<ICloudFilterResource>().InitAsync(CancellationToken.None);
        await Get<IInitialSyncResource>().RunInitialSync(CancellationToken.None);
        if (await Get<IUserResource>().HasActiveUserAsync(CancellationToken.None))
        {
            await Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);
        }
    }

    private void StopSync()
    {
        if (_servicesStarted)
        {
            Get<IUserServices>().Stop(CancellationToken.None).GetAwaiter().GetResult();
            _servicesStarted = false;
        }
        try
        {
            Get<ICloudFilterResource>().Cleanup();
        }
        catch (DllNotFoundException)
        {
            // The disconnect is done; its log line formats the HRESULT through FormatMessage
            // (kernel32), which Linux does not have.
        }
    }

    /// <summary>
    /// Starts the background services as the program does after the first sync.
    /// </summary>
    public async Task StartUserServicesAsync()
    {
        await Get<IUserServices>().StartAsync(CancellationToken.None);
        _servicesStarted = true;
    }

    /// <summary>
    /// Lists the folders below the sync root one after the other, as Explorer does when a user opens
    /// them (FETCH_PLACEHOLDERS through the host; not for the root, whose on-demand population the
    /// registration turns off); returns the full path of the last part.
    /// </summary>
    public string Open(params string[] parts)
    {
        string path = SyncDir;
        for (int i = 0; i < parts.Length; i++)
        {
            path = Path.Combine(path, parts[i]);
            if (i < parts.Length - 1)
            {
                CldApiHost.RaiseFetchPlaceholders(path);
            }
        }
        return path;
    }

    /// <summary>
    /// Waits until the condition holds; fails after the timeout.
    /// </summary>
    public static async Task WaitForAsync(Func<bool> condition, int timeoutMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("The engine did not get there in time.");
            }
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        if (Kernel != null)
        {
            StopSync();
        }
        ConfigurationManager.AppSettings["registerSyncProviderWithShell"] = "true";
        Machine.Dispose();
    }
}

/// <summary>
/// The COM dispatcher, whose WPF dispatcher loop needs a Windows desktop: work runs on the
/// caller's thread.
/// </summary>
public sealed class SyncHostSeamsModule : NinjectModule
{
    public override void Load()
    {
        Rebind<ICOMDispatchingService>().To<InlineComDispatchingService>().InSingletonScope();
    }
}

public sealed class InlineComDispatchingService : ICOMDispatchingService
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
/// WinRT's activation (combase) exists only on Windows. Without a handler, each failed activation
/// leaves a half-made WinRT module whose finalizer calls combase again and ends the test process;
/// this handler makes every activation fail at once, so the engine's WinRT calls throw
/// (PlatformNotSupportedException) where they are made, as the other Windows APIs do here.
/// </summary>
internal static class WinRTActivation
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void FailWithoutWindows()
    {
        WinRT.ActivationFactory.ActivationHandler = (typeName, iid) =>
            throw new PlatformNotSupportedException($"WinRT activation of {typeName} needs Windows.");
    }
}
