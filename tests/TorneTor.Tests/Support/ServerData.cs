using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TorneTor.Server;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

/// <summary>
/// Data the tests make on the server stand-in: as a user through the server's /_test/as route
/// (the document API as that user) or its /_test routes, not through the engine.
/// </summary>
public static class ServerData
{
    /// <summary>
    /// A document-API call made on the server as the user.
    /// </summary>
    public static Task<JsonElement> AsAsync(this ServerFixture server, string userId, HttpMethod method, string route, object? body = null)
    {
        return server.CallAsync(method, $"/_test/as/{userId}{route}", body);
    }

    /// <summary>
    /// A new collection of the user; returns its id.
    /// </summary>
    public static async Task<string> CreateCollectionAsync(this ServerFixture server, string userId, string name)
    {
        JsonElement collection = await server.AsAsync(userId, HttpMethod.Post, "/collections", new { Name = name });
        return collection.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// A new folder made by the user in a collection (or below a parent folder); returns its id.
    /// </summary>
    public static async Task<string> CreateFolderAsync(this ServerFixture server, string userId, string name, string collectionId, string? parentId = null)
    {
        JsonElement folder = await server.CallAsync(HttpMethod.Post, $"/_test/folders?actor={userId}", new { Name = name, Collection = collectionId, Parent = parentId });
        return folder.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Uploads a new document as the user into a collection's root or a folder; returns its id.
    /// </summary>
    public static async Task<string> CreateDocumentAsync(this ServerFixture server, string userId, string? collectionId, string name, string content = "content", string? folderId = null)
    {
        using HttpClient client = new(HttpClientSettings.CreateDefaultSocketSettings());
        using MultipartFormDataContent form = new();
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", name);
        form.Add(new StringContent(name), "name");
        if (collectionId != null)
        {
            form.Add(new StringContent(collectionId), "collection");
        }
        if (folderId != null)
        {
            form.Add(new StringContent(folderId), "folder");
        }

        using HttpResponseMessage response = await client.PostAsync($"{server.BaseUrl}/_test/as/{userId}/documents", form);
        string answer = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, answer);
        return JsonDocument.Parse(answer).RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// A newer version in the server's update index; the bundle bytes are what it serves.
    /// </summary>
    public static async Task PublishUpdateAsync(this ServerFixture server, string channel, string version, string minSupportedVersion, byte[] bundle)
    {
        using HttpClient client = new(HttpClientSettings.CreateDefaultSocketSettings());
        using ByteArrayContent content = new(bundle);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using HttpResponseMessage response = await client.PutAsync(
            $"{server.BaseUrl}/_test/update?channel={channel}&version={version}&min-supported-version={minSupportedVersion}&release-notes=notes&cultures=en", content);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }

    public static List<Report> Reports(this ServerFixture server)
    {
        lock (server.Server.Store.Gate)
        {
            return [.. server.Server.Store.Reports];
        }
    }
}
