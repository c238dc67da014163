using System.Configuration;
using Ninject;
using Ninject.Modules;
using TorneTor.Communication.Shell.Server;
using TorneTor.Config;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Settings;
using TorneTor.Rest.Clients.User;
using TorneTor.Service.Dispatching;
using TorneTor.Service.Sync;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// The engine started and stopped as the tray does (ICore.StartAsync / Stop) with a signed-in account.
/// Besides <see cref="HostSeamsModule"/>, the shell's named-pipe server and the COM dispatcher (a WPF
/// dispatcher loop) are host seams replaced here; the sync root is registered through the Win32 API
/// (registerSyncProviderWithShell off: the shell's WinRT registration needs a Windows desktop), and
/// the lock file lives in the test's folder (localDataPathFormat).
/// </summary>
[Collection(EngineCollection.Name)]
public class CoreStartTests(ServerFixture server)
{
    [Fact]
    public async Task StartingTheEngineSyncsTheSignedInAccountAndStopEndsItsServices()
    {
        using var engine = new TestKernel();
        string syncDir = Path.Combine(engine.DataDirectory, "Sync");
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_OVERRIDE_BASE_DIR_PATH, syncDir);
        DataPathUtils.Load();
        string localDataFormat = ConfigurationManager.AppSettings["localDataPathFormat"]!;
        string registerWithShell = ConfigurationManager.AppSettings["registerSyncProviderWithShell"]!;
        ConfigurationManager.AppSettings["localDataPathFormat"] = Path.Combine(engine.DataDirectory, "{0}");
        ConfigurationManager.AppSettings["registerSyncProviderWithShell"] = "false";
        try
        {
            Directory.CreateDirectory(Constants.LocalDataPath);
            await engine.Get<TorneTor.Resource.Persistence.IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
            var tokens = await engine.SignInAsync();
            await server.AsAsync(tokens.UserId, HttpMethod.Post, "/collections", new { Name = "Started " + Guid.NewGuid().ToString("N")[..8] });
            var kernel = new StandardKernel([.. TestKernel.EngineModules(), new HostSeamsModule(), new ProgramHostSeamsModule()]);
            kernel.Get<ISettingsResource>().LoadSettings();
            var core = kernel.Get<ICore>();

            await core.StartAsync(CancellationToken.None);
            bool lockFileWhileRunning = File.Exists(Constants.LockFilePath);
            var tenant = await engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadTenantForUserAsync(tokens.UserId, t));
            bool polled = await AccountSync.EventuallyAsync(async () =>
                (await engine.InvokeAsync<IUserPersistence, UserData>((p, t) => p.LoadUserAsync(tokens.UserId, t))).LastTimelineId != null);
            try
            {
                await core.Stop(CancellationToken.None);
            }
            catch (DllNotFoundException)
            {
                // Disconnecting the sync root logs its HRESULT through FormatMessage (kernel32),
                // which Linux does not have; the steps after it run on Windows only.
            }

            Assert.True(lockFileWhileRunning);
            Assert.True(Directory.Exists(tenant.GetFullPath()));
            Assert.StartsWith(syncDir, tenant.GetFullPath());
            Assert.True(polled);
            Assert.False(File.Exists(Constants.LockFilePath));
            Assert.False(((TorneTor.Service.PollingBackgroundService)kernel.Get<ITimelineSyncService>()).IsActive);
            Assert.False(kernel.Get<SyncService>().IsActive);
        }
        finally
        {
            ConfigurationManager.AppSettings["localDataPathFormat"] = localDataFormat;
            ConfigurationManager.AppSettings["registerSyncProviderWithShell"] = registerWithShell;
        }
    }

    private sealed class ProgramHostSeamsModule : NinjectModule
    {
        public override void Load()
        {
            Rebind<IShellCommunicationServer>().To<NoShellPipe>();
            Rebind<ICOMDispatchingService>().To<InlineComDispatching>().InSingletonScope();
        }
    }

    /// <summary>
    /// The shell's context-menu server listens on a named pipe, which only Windows serves.
    /// </summary>
    private sealed class NoShellPipe : IShellCommunicationServer
    {
        public Task StartAsync(string applicationName, CancellationToken cToken) => Task.CompletedTask;

        public void Stop()
        {
        }
    }

    /// <summary>
    /// Runs the dispatched work on the caller's thread instead of a WPF dispatcher loop.
    /// </summary>
    private sealed class InlineComDispatching : ICOMDispatchingService
    {
        public bool IsPaused => false;
        public Task InitializeAsync(CancellationToken cToken) => Task.CompletedTask;
        public void StartService() { }
        public Task StopServiceAsync(CancellationToken cToken) => Task.CompletedTask;
        public Task PauseAndWaitPausedAsync(CancellationToken cToken) => Task.CompletedTask;
        public bool ResumeService() => true;
        public void RequestRun(string caller = null!) { }
        public void RequestRunAndWaitCompleted(CancellationToken cToken) { }
        public void Dispose() { }
        public void Dispatch(Action action) => action();
        public Task DispatchAsync(Func<CancellationToken, Task> action, CancellationToken cToken) => action(cToken);
        public Task<T> DispatchAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cToken) => action(cToken);
    }

    /// <summary>
    /// WinRT's activation (combase) exists only on Windows: a failed activation leaves a half-made
    /// WinRT module whose finalizer calls combase again and ends the test process. Every activation
    /// fails at once instead, so the engine's WinRT calls throw where they are made. (The same
    /// handler as E2a's Support/SyncEngine WinRTActivation; one of them goes once both are merged.)
    /// </summary>
    internal static class WinRTWithoutWindows
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void FailActivation()
        {
            WinRT.ActivationFactory.ActivationHandler = (typeName, iid) =>
                throw new PlatformNotSupportedException($"WinRT activation of {typeName} needs Windows.");
        }
    }
}
