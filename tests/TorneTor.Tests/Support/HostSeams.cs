using System.Security.Cryptography;
using System.Text;
using Ninject.Modules;
using TorneTor.CloudFileSystem.Resource;
using TorneTor.CloudFilterAPI.Shell;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Resource.InitialSync;
using TorneTor.Service.Dispatching;
using TorneTor.Utils;
using Windows.Storage.Provider;

namespace TorneTor.Tests.Support;

/// <summary>
/// Loaded after the engine's modules: replaces the host seams, which reach what only a Windows
/// desktop has, with plain stand-ins. Nothing else of the engine is replaced. A WinRT call off
/// Windows fails (see <see cref="WinRTActivation"/>), so the WinRT-only seams are replaced too:
/// the storage tracker of offline changes (StorageLibraryChangeTracker) and the shell's item states
/// (StorageProviderItemProperties); the COM dispatcher, a WPF dispatcher loop, runs the work on the
/// caller's thread.
/// </summary>
public sealed class HostSeamsModule : NinjectModule
{
    public override void Load()
    {
        Rebind<IDataProtectionUtils>().To<TestDataProtectionUtils>();
        Rebind<IStorageProviderResource>().To<TestStorageProviderResource>();
        Rebind<IToastSender>().To<TestToastSender>().InSingletonScope();
        Rebind<IClientToasts>().To<TestClientToasts>().InSingletonScope();
        Rebind<IEnvironmentResource>().To<TestEnvironmentResource>();
        Rebind<ICOMDispatchingService>().To<InlineCOMDispatchingService>().InSingletonScope();
        Rebind<IStorageTrackerResource>().To<TestStorageTrackerResource>();
        Rebind<ICustomPlaceholderState>().To<TestCustomPlaceholderState>().InSingletonScope();
    }
}

/// <summary>
/// DPAPI stand-in: a reversible encoding, so protected values round-trip but are not kept as given.
/// </summary>
public sealed class TestDataProtectionUtils : IDataProtectionUtils
{
    public string Protect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
    }

    public string Unprotect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(data));
    }
}

/// <summary>
/// The shell's sync-root registration, answering as a desktop where nothing is registered.
/// </summary>
public sealed class TestStorageProviderResource : IStorageProviderResource
{
    public Task RegisterAsync(StorageProviderSyncRootInfo syncRootInfo, CancellationToken cToken) => Task.CompletedTask;

    public Task UnregisterAsync(string syncRootId, CancellationToken cToken) => Task.CompletedTask;

    public Task UnregisterByPathAsync(string syncRootPath, CancellationToken cToken) => Task.CompletedTask;

    public Task<StorageProviderSyncRootInfo> GetSyncRootInformationForFolder(string syncDirFolderPath) => Task.FromResult<StorageProviderSyncRootInfo>(null);

    public StorageProviderSyncRootInfo GetSyncRootInformationForId(string syncRootId) => null;

    public bool IsSyncRootRegisteredWin32(string syncRootPath) => false;
}

/// <summary>
/// Toasts are kept in memory instead of being shown.
/// </summary>
public sealed class TestToastSender : IToastSender
{
    public List<IToastSettings> Shown { get; } = new();

    public void Show(IToastSettings context)
    {
        lock (Shown)
        {
            Shown.Add(context);
        }
    }

    public void Clear(string tag, string group)
    {
    }
}

public sealed class TestClientToasts : IClientToasts
{
    public List<IToastSettings> Shown { get; } = new();

    public void ListenForActivation()
    {
    }

    public void ShowBalloonTip(IToastSettings context)
    {
        lock (Shown)
        {
            Shown.Add(context);
        }
    }

    public void ClearToast(string tag, string group)
    {
    }
}

/// <summary>
/// The process: an exit ends the operation that asked for it with <see cref="ProcessExitException"/>
/// instead of ending the test run; restarts are registered nowhere.
/// </summary>
public sealed class TestEnvironmentResource : IEnvironmentResource
{
    public void Exit(int exitCode) => throw new ProcessExitException(exitCode);

    public void Exit(ExitCode exitCode) => Exit(exitCode.GetCode());

    public void Kill(ExitCode exitCode) => Exit(exitCode.GetCode());

    public bool RegisterRestart(string commandLine) => true;

    public bool RegisterRestart() => true;

    public void UnregisterRestart()
    {
    }

    public void FailFast(string message, Exception ex) => throw new ProcessExitException(-1, message, ex);
}

public sealed class ProcessExitException : Exception
{
    public ProcessExitException(int exitCode, string message = null, Exception innerException = null)
        : base(message ?? $"The process exited with code {exitCode}.", innerException)
    {
        ExitCode = exitCode;
    }

    public int ExitCode { get; }
}

/// <summary>
/// Runs what is dispatched on the caller's thread.
/// </summary>
public sealed class InlineCOMDispatchingService : ICOMDispatchingService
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
