using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorneTor.CloudFilterAPI.Placeholders;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Resource.Tenants;
using TorneTor.Rest.Clients.Collections;
using TorneTor.Service.Sync;
using TorneTor.Resource.Persistence;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

/// <summary>
/// Set-up shared by the account and timeline tests (helper E1a): a sync folder of the test, a
/// signed-in engine, changes made on the server as a user, and registry look-ups.
/// </summary>
public static class AccountSync
{
    /// <summary>
    /// As the sync-folder selection does: the folder "Sync" in the test's data folder becomes the
    /// sync directory (TestKernel.Dispose resets it).
    /// </summary>
    public static string UseSyncDirectory(this TestKernel engine)
    {
        DataPathUtils.SyncBaseDir = Path.Combine(engine.DataDirectory, "Sync");
        Directory.CreateDirectory(DataPathUtils.SyncBaseDir);
        return DataPathUtils.SyncBaseDir;
    }

    /// <summary>
    /// A new database with a signed-in e-mail in a sync directory of the test.
    /// </summary>
    public static async Task<OAuthInfo> StartSignedInAsync(this TestKernel engine, string? email = null)
    {
        engine.UseSyncDirectory();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        return await engine.SignInAsync(email);
    }

    /// <summary>
    /// The user's collection, in the registry and in the sync folder as the listing of its tenant
    /// folder leaves it (the tenant folders are made first); the timeline so far is what that
    /// listing already holds. Returns the collection's entry.
    /// </summary>
    public static async Task<RegistryEntry> SyncCollectionAsync(this TestKernel engine, string userId, string collectionId)
    {
        await engine.Get<ITenantSyncResource>().SyncAllTenantsAsync(CancellationToken.None);
        var collection = await engine.Get<ICollectionRestClient>().GetCollectionAsync(userId, collectionId, CancellationToken.None);
        var entry = await engine.Get<IDbExecutor>().InvokeAsync<IRegistryPersistence, IUserGroupPersistence, RegistryEntry>(async (registry, groups, token) =>
        {
            var tenant = await registry.LoadTenantForUserAsync(userId, token);
            return await engine.Get<IRegistryPersistenceResource>().CreateCollectionEntryAsync(registry, groups, collection, tenant, token);
        }, CancellationToken.None);
        engine.Get<IPlaceholderResource>().CreatePlaceholderForEntry(entry);
        await ((TimelineSyncService)engine.Get<ITimelineSyncService>()).TestRunDirectAsync(CancellationToken.None);
        await engine.Get<IDbExecutor>().ExecuteAsync<ITimelinePersistence>((p, t) => p.DeleteAllAsync(t), CancellationToken.None);
        return entry;
    }

    public static Task<T> InvokeAsync<TPersistence, T>(this TestKernel engine, Func<TPersistence, CancellationToken, Task<T>> call)
        where TPersistence : TorneTor.Persistence.ISQLitePersistence
    {
        return engine.Get<IDbExecutor>().InvokeAsync<TPersistence, T>((p, token) => call(p, token), CancellationToken.None);
    }

    /// <summary>
    /// A document-API call made on the server as the user (not through the engine).
    /// </summary>
    public static Task<JsonElement> AsAsync(this ServerFixture server, string userId, HttpMethod method, string route, object? body = null)
    {
        return server.CallAsync(method, $"/_test/as/{userId}{route}", body);
    }

    /// <summary>
    /// Uploads a new document on the server as the user into a collection (or folder); returns its id.
    /// </summary>
    public static async Task<string> UploadAsAsync(this ServerFixture server, string userId, string name, string content, string? collection = null, string? folder = null)
    {
        using HttpClient client = new(HttpClientSettings.CreateDefaultSocketSettings());
        using MultipartFormDataContent form = new();
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", name);
        form.Add(new StringContent(name), "name");
        if (collection != null)
        {
            form.Add(new StringContent(collection), "collection");
        }
        if (folder != null)
        {
            form.Add(new StringContent(folder), "folder");
        }

        using HttpResponseMessage response = await client.PostAsync($"{server.BaseUrl}/_test/as/{userId}/documents", form);
        string answer = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, answer);
        return JsonDocument.Parse(answer).RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Polls until the condition holds (the engine works in the background), at most the timeout.
    /// </summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            if (await condition())
            {
                return true;
            }
            await Task.Delay(50);
        }
        return await condition();
    }
}
