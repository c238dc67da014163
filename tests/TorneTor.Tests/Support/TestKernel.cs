using Microsoft.Data.Sqlite;
using Ninject;
using Ninject.Modules;
using TorneTor.CloudFileSystem;
using TorneTor.FileSystem;
using TorneTor.Notification;
using TorneTor.Persistence;
using TorneTor.Resource;
using TorneTor.Rest.Clients;
using TorneTor.Service;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

/// <summary>
/// The engine as the program joins it: a kernel from the engine's own modules, then
/// <see cref="HostSeamsModule"/>, which replaces (Rebind) only the host seams: DPAPI, the sync-root
/// registration with the shell, toasts, the process exit, the COM dispatcher, the storage tracker
/// and the shell's item states. The registry is an in-memory one
/// (<see cref="WindowsRegistryUtils.OverwriteRegistryIO"/>) in which an administrator has set the
/// database directory to a new temporary folder, so <see cref="DataPathUtils.DatabasePath"/> is a
/// file of this test.
/// Dispose restores the real registry, clears the UI hooks and deletes the folder. The registry,
/// the data paths and the UI hooks are static, so tests using a TestKernel belong to the
/// <see cref="EngineCollection"/> and run one at a time.
/// </summary>
public sealed class TestKernel : IDisposable
{
    private readonly INinjectModule[] _testSeams;

    /// <summary>
    /// <paramref name="testSeams"/> rebind further host seams for a test, after <see cref="HostSeamsModule"/>.
    /// </summary>
    public TestKernel(params INinjectModule[] testSeams)
    {
        _testSeams = testSeams;
        DataDirectory = Path.Combine(Path.GetTempPath(), "tornetor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDirectory);

        Registry = new InMemoryRegistryIO();
        WindowsRegistryUtils.OverwriteRegistryIO(Registry);
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_DB_DIR, DataDirectory);
        DataPathUtils.Reset();

        Restart();
    }

    /// <summary>
    /// The engine's modules (TorneTor.Core and TorneTor.CloudFileSystem).
    /// </summary>
    public static INinjectModule[] EngineModules()
    {
        return
        [
            new CoreModule(),
            new ServiceModule(),
            new ResourceModule(),
            new NotificationModule(),
            new FileSystemModule(),
            new RestClientModule(),
            new PersistenceModule(),
            new CloudFileSystemModule()
        ];
    }

    public IKernel Kernel { get; private set; }

    /// <summary>
    /// A new kernel on the same machine (registry) and data, as when the program starts again;
    /// what a test resolves afterwards comes from it.
    /// </summary>
    public void Restart()
    {
        SqliteConnection.ClearAllPools();
        Kernel = new StandardKernel([.. EngineModules(), new HostSeamsModule(), .. _testSeams]);
    }

    public InMemoryRegistryIO Registry { get; }

    /// <summary>
    /// The temporary folder of this test; the database lives here.
    /// </summary>
    public string DataDirectory { get; }

    public string DatabasePath => DataPathUtils.DatabasePath;

    public T Get<T>()
    {
        return Kernel.Get<T>();
    }

    public void Dispose()
    {
        WindowsRegistryUtils.OverwriteRegistryIO(null);
        DataPathUtils.Reset();
        Notifications.Clear();
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(DataDirectory, true);
        }
        catch (IOException)
        {
            // A file still open elsewhere is left to the system's temporary folder cleanup.
        }
    }
}
