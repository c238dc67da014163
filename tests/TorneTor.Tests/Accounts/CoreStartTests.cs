using Ninject;
using Ninject.Modules;
using TorneTor.Communication.Shell.Server;
using TorneTor.Config;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.User;
using TorneTor.Resource.Settings;
using TorneTor.Rest.Clients.User;
using TorneTor.Service.Sync;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// The engine started and stopped as the tray does (ICore.StartAsync / Stop) with a signed-in account.
/// Besides <see cref="HostSeamsModule"/>, the shell's named-pipe server is a host seam replaced here; the sync root is registered through the Win32 API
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
        string syncDir = engine.SetSyncDirectoryByPolicy();
        using var settings = new AppSettingsScope()
            .Set("localDataPathFormat", Path.Combine(engine.DataDirectory, "{0}"))
            .Set("registerSyncProviderWithShell", "false");
        Directory.CreateDirectory(Constants.LocalDataPath);
        await engine.Get<TorneTor.Resource.Persistence.IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        var tokens = await engine.SignInAsync();
        await server.AsAsync(tokens.UserId, HttpMethod.Post, "/collections", new { Name = "Started " + Guid.NewGuid().ToString("N")[..8] });
        var kernel = new StandardKernel([.. TestKernel.EngineModules(), new HostSeamsModule(), new ShellPipeSeam()]);
        kernel.Get<ISettingsResource>().LoadSettings();
        var core = kernel.Get<ICore>();

        await core.StartAsync(CancellationToken.None);
        bool lockFileWhileRunning = File.Exists(Constants.LockFilePath);
        var tenant = await engine.InvokeAsync<IRegistryPersistence, RegistryEntry>((p, t) => p.LoadTenantForUserAsync(tokens.UserId, t));
        bool polled = await Poll.UntilAsync(async () =>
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

    private sealed class ShellPipeSeam : NinjectModule
    {
        public override void Load()
        {
            Rebind<IShellCommunicationServer>().To<NoShellPipe>();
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
}
