using System.Security.Cryptography;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Filter;
using Ninject;
using Ninject.Modules;
using TorneTor.CloudFileSystem.Resource;
using TorneTor.Utility;
using TorneTor.Utility.Resource;
using TorneTor.Utils;
using Windows.Storage.Provider;

namespace TorneTor.Tests.Utility;

/// <summary>
/// The utility's kernel as SyncClientUtilsMain builds it, from its own UtilityModule (a private
/// nested class, reached by reflection), with only the host seams bound to recording doubles:
/// DPAPI (IDataProtectionUtils), the shell's sync-root registry (IStorageProviderResource) and the
/// current Windows user (IWindowsIdentityResource). The doubles are singletons, so a test reads
/// them back from the kernel.
/// </summary>
internal static class UtilityKernel
{
    public const string CURRENT_USER_SID = "S-1-5-21-1000";

    public static StandardKernel Create(bool currentUserHasSid = true)
    {
        Type moduleType = typeof(SyncClientUtils).Assembly.GetType("TorneTor.Utility.SyncClientUtilsMain+UtilityModule", throwOnError: true)!;
        var programModule = (INinjectModule)Activator.CreateInstance(moduleType, nonPublic: true)!;
        INinjectModule seams = currentUserHasSid ? new SeamsModule<CurrentUserIdentity>() : new SeamsModule<NoUserIdentity>();
        return new StandardKernel(new ProgramWithSeams(programModule, seams));
    }

    /// <summary>
    /// Runs the utility with the arguments as Main does; returns its exit code.
    /// </summary>
    public static Task<int> RunAsync(this IKernel kernel, params string[] args)
    {
        return kernel.Get<SyncClientUtils>().RunAsync(args, CancellationToken.None);
    }

    public static RecordingStorageProvider StorageProvider(this IKernel kernel) => (RecordingStorageProvider)kernel.Get<IStorageProviderResource>();

    public static RecordingDataProtection DataProtection(this IKernel kernel) => (RecordingDataProtection)kernel.Get<IDataProtectionUtils>();

    private class SeamsModule<TIdentity> : NinjectModule where TIdentity : IWindowsIdentityResource
    {
        public override void Load()
        {
            Bind<IDataProtectionUtils>().To<RecordingDataProtection>().InSingletonScope();
            Bind<IStorageProviderResource>().To<RecordingStorageProvider>().InSingletonScope();
            Bind<IWindowsIdentityResource>().To<TIdentity>().InSingletonScope();
        }
    }

    /// <summary>
    /// The program's bindings, except those of the services the seams module binds, plus the seams'.
    /// </summary>
    private sealed class ProgramWithSeams(INinjectModule program, INinjectModule seams) : INinjectModule
    {
        public IReadOnlyList<Binding> Bindings { get; private set; } = [];

        public void OnLoad(IKernel kernel)
        {
            program.OnLoad(kernel);
            seams.OnLoad(kernel);
            var replaced = seams.Bindings.Select(o => o.Service).ToHashSet();
            Bindings = program.Bindings.Where(o => !replaced.Contains(o.Service)).Concat(seams.Bindings).ToList();
        }
    }
}

internal class RecordingDataProtection : IDataProtectionUtils
{
    public List<(string Data, DataProtectionScope Scope)> Protected { get; } = [];

    public string Protect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        Protected.Add((data, scope));
        return $"protected-{Protected.Count}";
    }

    public string Unprotect(string data, DataProtectionScope scope = DataProtectionScope.CurrentUser) => throw new NotSupportedException();
}

internal class RecordingStorageProvider : IStorageProviderResource
{
    public List<string> UnregisteredIds { get; } = [];

    public List<string> UnregisteredPaths { get; } = [];

    /// <summary>
    /// Thrown by the next unregister, as the shell answers a root that is in use or unknown.
    /// </summary>
    public Exception? Failure { get; set; }

    public Task UnregisterAsync(string syncRootId, CancellationToken cToken)
    {
        if (Failure != null) throw Failure;
        UnregisteredIds.Add(syncRootId);
        return Task.CompletedTask;
    }

    public Task UnregisterByPathAsync(string syncRootPath, CancellationToken cToken)
    {
        if (Failure != null) throw Failure;
        UnregisteredPaths.Add(syncRootPath);
        return Task.CompletedTask;
    }

    public Task RegisterAsync(StorageProviderSyncRootInfo syncRootInfo, CancellationToken cToken) => throw new NotSupportedException();

    public Task<StorageProviderSyncRootInfo> GetSyncRootInformationForFolder(string syncDirFolderPath) => throw new NotSupportedException();

    public StorageProviderSyncRootInfo GetSyncRootInformationForId(string syncRootId) => throw new NotSupportedException();

    public bool IsSyncRootRegisteredWin32(string syncRootPath) => throw new NotSupportedException();
}

internal class CurrentUserIdentity : IWindowsIdentityResource
{
    public string? GetCurrentUserSID() => UtilityKernel.CURRENT_USER_SID;
}

/// <summary>
/// As WindowsIdentityResource answers when the current user's SID can't be read.
/// </summary>
internal class NoUserIdentity : IWindowsIdentityResource
{
    public string? GetCurrentUserSID() => null;
}

/// <summary>
/// What the utility logs (its output: help, parse errors and results), kept in memory for the
/// "Utility" collection, whose tests run one after the other and clear it first.
/// </summary>
public sealed class UtilityLog
{
    private readonly MemoryAppender _appender = new();

    public UtilityLog()
    {
        _appender.AddFilter(new LoggerMatchFilter { LoggerToMatch = "TorneTor.Utility", AcceptOnMatch = true });
        _appender.AddFilter(new DenyAllFilter());
        _appender.ActivateOptions();
        BasicConfigurator.Configure(LogManager.GetRepository(typeof(SyncClientUtils).Assembly), _appender);
    }

    public void Clear() => _appender.Clear();

    public IEnumerable<string> Messages(Level level, Type logger)
    {
        return _appender.GetEvents()
            .Where(o => o.Level == level && o.LoggerName == logger.FullName)
            .Select(o => o.RenderedMessage ?? string.Empty);
    }
}

[CollectionDefinition(NAME)]
public class UtilityCollection : ICollectionFixture<UtilityLog>
{
    public const string NAME = "Utility";
}
