/*
 * Builds the kernel that each REST test uses. It combines the REST client module with a module
 * that binds persistence and settings to in-memory classes, each as a singleton, so every
 * resolution within one kernel shares the same tables. SignInNewUserAsync fills those tables with
 * a user created on the server and the tokens issued for it, and the clients read them when
 * calling the server. The executor resolves the stores from the same kernel and runs each action
 * on them directly. The store base class answers most persistence members it does not need with
 * NotSupportedException.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ninject;
using Ninject.Modules;
using Ninject.Syntax;
using TorneTor.Persistence;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using TorneTor.Resource.Settings;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Rest.Clients.User;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Rest;

/// <summary>
/// The REST clients as RestClientModule binds them, with the persistence seams they need in memory
/// (the SQLite persistence has no module yet): the OAuth and User tables, the executor that hands
/// them out, and the settings at their defaults (no rate limits).
/// </summary>
internal static class RestClientKernel
{
    public static StandardKernel Create()
    {
        // Each call gives a new kernel with its own singletons, so kernels never share stored
        // users or tokens.
        return new StandardKernel(new RestClientModule(), new InMemorySeamsModule());
    }

    /// <summary>
    /// A new user of the server (in the default tenant unless one is given), stored with a token
    /// set as a sign-in would store it; returns its id.
    /// </summary>
    public static async Task<string> SignInNewUserAsync(this IResolutionRoot kernel, ServerFixture server, string? tenantId = null)
    {
        string userId = await server.CreateUserAsync(tenantId);
        // The server's token response is JSON whose fields map onto OAuthInfo.
        OAuthInfo tokens = (await server.IssueTokensAsync(userId)).Deserialize<OAuthInfo>()!;
        // The email is null; the in-memory store ignores the tenant id and keys the row only by
        // user id.
        await kernel.Get<IOAuthPersistence>().StoreOAuthDataAsync(userId, null, tenantId, tokens, CancellationToken.None);
        // Stored as an active user with the user role, so a test can see the status or role that
        // error handling changes afterwards.
        await kernel.Get<IUserPersistence>().StoreUserAsync(new UserData { Id = userId, Status = "active", Role = "user" }, CancellationToken.None);
        return userId;
    }

    private class InMemorySeamsModule : NinjectModule
    {
        public override void Load()
        {
            // Singletons are needed so the executor, the clients and the tests all see the same
            // table instances.
            Bind<IDbExecutor>().To<InMemoryDbExecutor>().InSingletonScope();
            Bind<IOAuthPersistence>().To<InMemoryOAuthPersistence>().InSingletonScope();
            Bind<IUserPersistence>().To<InMemoryUserPersistence>().InSingletonScope();
            Bind<ISettingsResource>().To<DefaultSettings>().InSingletonScope();
        }
    }
}

/// <summary>
/// Runs each action on the stores resolved from the kernel; no transactions.
/// </summary>
internal class InMemoryDbExecutor(IResolutionRoot root) : IDbExecutor
{
    /// <summary>
    /// Resolves a store from the kernel on every call; with the singleton bindings this is the same
    /// instance each time.
    /// </summary>
    private T S<T>() => root.Get<T>();

    /// <summary>
    /// Execute and Invoke pass the resolved stores straight to the action, and Invoke returns the
    /// action's result.
    /// </summary>
    public void Execute<T>(Action<T> a) where T : ISQLitePersistence => a(S<T>());
    public void Execute<T1, T2>(Action<T1, T2> a) where T1 : ISQLitePersistence where T2 : ISQLitePersistence => a(S<T1>(), S<T2>());
    public Task ExecuteAsync<T>(Func<T, CancellationToken, Task> a, CancellationToken c) where T : ISQLitePersistence => a(S<T>(), c);
    public Task ExecuteAsync<T1, T2>(Func<T1, T2, CancellationToken, Task> a, CancellationToken c) where T1 : ISQLitePersistence where T2 : ISQLitePersistence => a(S<T1>(), S<T2>(), c);
    public TR Invoke<T, TR>(Func<T, TR> a) where T : ISQLitePersistence => a(S<T>());
    public TR Invoke<T1, T2, TR>(Func<T1, T2, TR> a) where T1 : ISQLitePersistence where T2 : ISQLitePersistence => a(S<T1>(), S<T2>());
    public Task<TR> InvokeAsync<T, TR>(Func<T, CancellationToken, Task<TR>> a, CancellationToken c) where T : ISQLitePersistence => a(S<T>(), c);
    public Task<TR> InvokeAsync<T1, T2, TR>(Func<T1, T2, CancellationToken, Task<TR>> a, CancellationToken c) where T1 : ISQLitePersistence where T2 : ISQLitePersistence => a(S<T1>(), S<T2>(), c);
    /// <summary>
    /// The transactional variants behave exactly like ExecuteAsync, so an action that fails partway
    /// keeps the writes it made before failing.
    /// </summary>
    public Task TransactionalAsync<T>(Func<T, CancellationToken, Task> a, CancellationToken c) where T : ISQLitePersistence => a(S<T>(), c);
    public Task TransactionalAsync<T1, T2>(Func<T1, T2, CancellationToken, Task> a, CancellationToken c) where T1 : ISQLitePersistence where T2 : ISQLitePersistence => a(S<T1>(), S<T2>(), c);
    public Task TransactionalAsync<T1, T2, T3>(Func<T1, T2, T3, CancellationToken, Task> a, CancellationToken c) where T1 : ISQLitePersistence where T2 : ISQLitePersistence where T3 : ISQLitePersistence => a(S<T1>(), S<T2>(), S<T3>(), c);
    public Task TransactionalAsync<T1, T2, T3, T4>(Func<T1, T2, T3, T4, CancellationToken, Task> a, CancellationToken c) where T1 : ISQLitePersistence where T2 : ISQLitePersistence where T3 : ISQLitePersistence where T4 : ISQLitePersistence => a(S<T1>(), S<T2>(), S<T3>(), S<T4>(), c);
}

/// <summary>
/// Members the REST layer does not use throw NotSupportedException.
/// </summary>
internal abstract class InMemoryStore : IUserSQLitePersistence
{
    public Task DeleteAllAsync(CancellationToken cToken) => throw new NotSupportedException();
    public Task<long> CountAsync(CancellationToken cToken) => throw new NotSupportedException();
    public void ApplyOperation(PersistenceOperation transaction) => throw new NotSupportedException();
    public void ApplySharedConnection(SqliteConnection connection) => throw new NotSupportedException();
    /// <summary>
    /// The one member that succeeds, since there is no table to create.
    /// </summary>
    public Task EnsureTableExistsAsync(CancellationToken cToken) => Task.CompletedTask;
    public Task DeleteForUserAsync(string userId, CancellationToken cToken) => throw new NotSupportedException();
    public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken) => throw new NotSupportedException();
}

/// <summary>
/// The OAuth table: one token set per user id; reads return copies, as rows would be.
/// </summary>
internal class InMemoryOAuthPersistence : InMemoryStore, IOAuthPersistence
{
    /// <summary>
    /// Keyed by user id; every read and write takes a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, OAuthInfo> _rows = new();

    public Task StoreOAuthDataAsync(string userId, string email, string tenantId, OAuthInfo token, CancellationToken cToken)
    {
        OAuthInfo row = token.Copy();
        (row.UserId, row.Email) = (userId, email);
        // Storing again for a user id replaces the whole row, unlike UpdateOAuthDataAsync, which
        // changes only the token fields of an existing row.
        lock (_rows) _rows[userId] = row;
        return Task.CompletedTask;
    }

    public Task<OAuthInfo> LoadOAuthDataAsync(string userId, CancellationToken cToken)
    {
        // An unknown user id gives a null result rather than an exception.
        lock (_rows) return Task.FromResult(_rows.GetValueOrDefault(userId)?.Copy());
    }

    /// <summary>
    /// Keys the update by the token's own UserId.
    /// </summary>
    public Task UpdateOAuthDataAsync(OAuthInfo token, CancellationToken cToken) => UpdateOAuthDataAsync(token.UserId, token, cToken);

    public Task UpdateOAuthDataAsync(string userId, OAuthInfo token, CancellationToken cToken)
    {
        lock (_rows)
        {
            // An update never creates a row; for an unknown id it does nothing. Only the four
            // token fields change, while the stored user id and email stay as they were.
            if (_rows.TryGetValue(userId, out OAuthInfo row))
            {
                (row.TokenType, row.AccessToken, row.RefreshToken, row.ExpiresIn) = (token.TokenType, token.AccessToken, token.RefreshToken, token.ExpiresIn);
            }
        }

        return Task.CompletedTask;
    }

    public Task<IEnumerable<OAuthInfo>> GetAllOAuthDataAsync(CancellationToken cToken)
    {
        // ToList takes the snapshot inside the lock, so later writes cannot show through the
        // returned sequence.
        lock (_rows) return Task.FromResult<IEnumerable<OAuthInfo>>(_rows.Values.Select(r => r.Copy()).ToList());
    }

    public Task<OAuthInfo> LoadOAuthDataAsync(string email, string tenantId, CancellationToken cToken) => throw new NotSupportedException();
    public Task DeleteUserOAuthDataAsync(string userId, CancellationToken cToken) => throw new NotSupportedException();
    public Task<IEnumerable<OAuthInfo>> GetOAuthDataForLoginAsync(string email, CancellationToken cToken) => throw new NotSupportedException();
    public Task<bool> UserExistsAsync(string userId, CancellationToken cToken) => throw new NotSupportedException();
}

/// <summary>
/// The User table, as far as the error handler writes it (status and role).
/// </summary>
internal class InMemoryUserPersistence : InMemoryStore, IUserPersistence
{
    private readonly Dictionary<string, UserData> _rows = new();

    public Task StoreUserAsync(UserData user, CancellationToken cToken)
    {
        // TryAdd keeps the first row stored for an id; storing the same id again is ignored rather
        // than replacing it.
        lock (_rows) _rows.TryAdd(user.Id, user);
        return Task.CompletedTask;
    }

    public Task<UserData> LoadUserAsync(string id, CancellationToken cToken)
    {
        lock (_rows) return Task.FromResult(_rows.GetValueOrDefault(id));
    }

    /// <summary>
    /// Both setters go through Change, so status and role writes share the same lock and the same
    /// handling of unknown ids.
    /// </summary>
    public Task SetStatusAsync(string userId, string status, CancellationToken cToken) => Change(userId, u => u.Status = status);
    public Task SetRoleAsync(string userId, string role, CancellationToken cToken) => Change(userId, u => u.Role = role);

    /// <summary>
    /// Applies the change under the lock and does nothing when the user was never stored, so error
    /// handling for an unknown user leaves the table unchanged.
    /// </summary>
    private Task Change(string userId, Action<UserData> change)
    {
        lock (_rows)
        {
            if (_rows.TryGetValue(userId, out UserData user))
            {
                change(user);
            }
        }

        return Task.CompletedTask;
    }

    public Task<UserData> GetAnyUserAsync(string email, CancellationToken cToken) => throw new NotSupportedException();
    public Task SetAsDefaultAsync(string id, string email, CancellationToken cToken) => throw new NotSupportedException();
    public Task<bool> HasDifferentUserThanForTenantAsync(string userId, string tenantId, CancellationToken cToken) => throw new NotSupportedException();
    public Task<IEnumerable<UserData>> LoadAllUsersAsync(CancellationToken cToken) => throw new NotSupportedException();
    public Task<IEnumerable<UserData>> LoadByTenantIdAsync(string tenantId, CancellationToken cToken) => throw new NotSupportedException();
    public Task<IEnumerable<UserData>> LoadUnSyncableUsersAsync(CancellationToken cToken) => throw new NotSupportedException();
    public Task<IEnumerable<UserData>> LoadByEmailAsync(string email, CancellationToken cToken) => throw new NotSupportedException();
    public Task SyncUserAsync(string id, string lastEvent, CancellationToken cToken) => throw new NotSupportedException();
    public Task UnSyncUserAsync(string id, CancellationToken cToken) => throw new NotSupportedException();
    public Task DeleteAsync(string id, CancellationToken cToken) => throw new NotSupportedException();
    public Task<bool> UpdateLastTimelineIdAsync(string userId, string timelineId, CancellationToken cToken) => throw new NotSupportedException();
    public Task UpdateRoleAndStatusAsync(string userId, string role, string status, CancellationToken cToken) => throw new NotSupportedException();
    public Task<int> DeleteAllWithoutTokenAsync(CancellationToken cToken) => throw new NotSupportedException();
}

/// <summary>
/// The application settings at their defaults.
/// </summary>
internal class DefaultSettings : ISettingsResource
{
    /// <summary>
    /// Every settable property starts at its type's default: false, zero or null.
    /// </summary>
    public bool AutoUploadChanges { get; set; }
    public bool DeleteDocumentsInBackend { get; set; }
    public int FileSizeLimitMB { get; set; }
    public int DownloadRateLimit { get; set; }
    public int UploadRateLimit { get; set; }
    public int MinimalSpaceLeftOnDeviceThresholdInMB { get; set; }
    /// <summary>
    /// The computed values are fixed rather than derived, so setting
    /// MinimalSpaceLeftOnDeviceThresholdInMB does not change this value.
    /// </summary>
    public long MinimalSpaceLeftOnDeviceThresholdInB => 0;
    public bool UseDefaultProxy { get; set; }
    public string? ProxyUserName { get; set; }
    public string? ProxyPassword { get; set; }
    public bool DontShowQuitNotification { get; set; }
    public bool DontShowDataPathWindowAutomatically { get; set; }
    public bool DontShowLockedDocumentsWarning { get; set; }
    public bool DontShowOpenResultInWebClient { get; set; }
    public bool DontShowRemoveDocumentFromCollectionQuestion { get; set; }
    public bool DontShowDeleteDocumentQuestion { get; set; }
    public bool DontShowStateChangeUpperHierarchyWarning { get; set; }
    public string? SearchSelectedTenant { get; set; }
    public int SearchSelectedSearchOrder { get; set; }
    /// <summary>
    /// The collection-valued settings start empty rather than null, so code that iterates them
    /// needs no null check.
    /// </summary>
    public KeyBindSetting[] KeyBindings { get; set; } = [];
    public bool DontShowCommonKeyBindWarning { get; set; }
    public bool CriticalUpdateAvailable { get; set; }
    public DateTime CriticalUpdateAvailabilityDate { get; set; }
    public bool EnableAutoLocks { get; set; }
    public HashSet<string> IgnoreFetchRequestsFrom { get; } = [];
    public HashSet<string> AutoLockImageWhiteList { get; } = [];
    public bool IsAutoLockFeatureEnabled => false;
    public long MaxSpaceOccupiedOnDeviceInB => 0;
    /// <summary>
    /// Loading and proxy setup do nothing, so values change only if a test sets them directly.
    /// </summary>
    public void LoadSettings() { }
    public void ApplyProxySettings() { }
    public string GetSettingsDumpString() => "";
    public string? GetDefaultProxyAddress(Uri targetUri) => null;
    /// <summary>
    /// No setting is ever reported as set in the registry.
    /// </summary>
    public bool IsSetInRegistry(ISettingKey key) => false;
}
