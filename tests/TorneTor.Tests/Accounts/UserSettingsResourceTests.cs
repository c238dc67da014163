using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ninject;
using Ninject.Modules;
using TorneTor.Persistence;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Users;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Tests.Rest;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// The settings the server holds for a user reach the local database through the engine's
/// REST clients and SQLite persistence (a kernel of RestClientModule and PersistenceModule; DPAPI,
/// the process environment and the settings hub stand in). The database lives in a temporary folder set through an
/// in-memory registry.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class UserSettingsResourceTests(ServerFixture server) : IDisposable
{
    private readonly string _dataDirectory = CreateDataDirectory();

    [Fact]
    public async Task TheSettingsInEffectOnTheServerReplaceTheStoredOnes()
    {
        var kernel = new StandardKernel(new RestClientModule(), new PersistenceModule(), new SeamsModule());
        await kernel.Get<IPersistenceResource>().InitializeDbPersistenceAsync(DataPathUtils.DatabasePath, CancellationToken.None);
        string userId = await server.CreateUserAsync();
        OAuthInfo tokens = (await server.IssueTokensAsync(userId)).Deserialize<OAuthInfo>()!;
        var dbExecutor = kernel.Get<IDbExecutor>();
        await dbExecutor.ExecuteAsync<IOAuthPersistence>((p, token) => p.StoreOAuthDataAsync(userId, null, null, tokens, token), CancellationToken.None);
        await dbExecutor.ExecuteAsync<IUserPersistence>((p, token) => p.StoreUserAsync(new UserData { Id = userId, Status = "active", Role = "user" }, token), CancellationToken.None);
        var resource = kernel.Get<UserSettingsResource>();

        await server.CallAsync(HttpMethod.Put, $"/_test/users/{userId}/settings/document-deletion", new { Enabled = true });
        await resource.UpdateUserTenantSettingsAsync(userId, CancellationToken.None);
        bool enabledFirst = await dbExecutor.InvokeAsync<IUserSettingsPersistence, bool>((p, token) => p.GetAsync("document-deletion", userId, token), CancellationToken.None);

        await server.CallAsync(HttpMethod.Put, $"/_test/users/{userId}/settings/document-deletion", new { Enabled = false });
        await resource.UpdateUserTenantSettingsAsync(userId, CancellationToken.None);
        bool enabledThen = await dbExecutor.InvokeAsync<IUserSettingsPersistence, bool>((p, token) => p.GetAsync("document-deletion", userId, token), CancellationToken.None);

        Assert.True(enabledFirst);
        Assert.False(enabledThen);
    }

    public void Dispose()
    {
        WindowsRegistryUtils.OverwriteRegistryIO(null);
        DataPathUtils.Reset();
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(_dataDirectory, true);
        }
        catch (IOException)
        {
        }
    }

    private static string CreateDataDirectory()
    {
        string directory = Path.Combine(Path.GetTempPath(), "tornetor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        WindowsRegistryUtils.OverwriteRegistryIO(new InMemoryRegistryIO());
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_DB_DIR, directory);
        DataPathUtils.Reset();
        return directory;
    }

    private sealed class SeamsModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IDataProtectionUtils>().To<TestDataProtectionUtils>();
            Bind<ISettingsResource>().To<DefaultSettings>().InSingletonScope();
            Bind<TorneTor.Resource.IEnvironmentResource>().To<TestEnvironmentResource>();
            // Bound by ResourceModule and FileSystemModule, which are not in the build yet.
            Bind<IConstantsResource>().To<ConstantsResource>();
            Bind<TorneTor.Resource.ITimeResource>().To<TorneTor.Resource.TimeResource>();
            Bind<TorneTor.FileSystem.Util.IFileUtils>().To<TorneTor.FileSystem.Util.FileUtils>();
            Bind<TorneTor.FileSystem.Local.IExpectedFileSystemEvents>().To<TorneTor.FileSystem.Local.ExpectedFileSystemEvents>().InSingletonScope();
        }
    }
}
