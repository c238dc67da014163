using System.Configuration;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TorneTor.Resources.Common.Config;
using TorneTor.Server;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

/// <summary>
/// Data the service tests make on the server: collections and documents of a user, through the
/// server's /_test/as route (the API as that user).
/// </summary>
public static class ServicesServerData
{
    public static async Task<string> CreateCollectionAsync(this ServerFixture server, string userId, string name)
    {
        JsonElement collection = await server.CallAsync(HttpMethod.Post, $"/_test/as/{userId}/collections", new { Name = name });
        return collection.GetProperty("id").GetString()!;
    }

    public static async Task<string> CreateDocumentAsync(this ServerFixture server, string userId, string collectionId, string name, byte[]? content = null)
    {
        using HttpClient client = new(HttpClientSettings.CreateDefaultSocketSettings());
        using MultipartFormDataContent form = new();
        form.Add(new ByteArrayContent(content ?? [1, 2, 3]), "file", name);
        form.Add(new StringContent(name), "name");
        form.Add(new StringContent(collectionId), "collection");
        using HttpResponseMessage response = await client.PostAsync($"{server.BaseUrl}/_test/as/{userId}/documents", form);
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("id").GetString()!;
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

/// <summary>
/// Sets appSettings values (which Constants reads at every access) for the scope and restores
/// them afterwards.
/// </summary>
public sealed class AppSettingsScope : IDisposable
{
    private readonly Dictionary<string, string?> _previous = new();

    public AppSettingsScope Set(string key, string value)
    {
        if (!_previous.ContainsKey(key))
        {
            _previous[key] = ConfigurationManager.AppSettings[key];
        }
        ConfigurationManager.AppSettings[key] = value;
        return this;
    }

    public void Dispose()
    {
        foreach (var (key, value) in _previous)
        {
            ConfigurationManager.AppSettings[key] = value;
        }
    }
}

/// <summary>
/// The distributor's configuration (updateIndexUrl, updateIndexStagingUrl, reportUploadUrl) is the
/// engine's embedded resource <c>Configuration</c>, fixed when the program is built and pointing at
/// https://127.0.0.1:5443. The tests' server runs on a free port, so for the scope the resource's
/// lookups answer the given values; every other value is the resource's own.
/// </summary>
public sealed class DistributorConfigurationScope : IDisposable
{
    private static readonly FieldInfo ResourceManagerField = typeof(ConfigurationResource).Assembly
        .GetType("TorneTor.Resources.Common.Config.Configuration", true)!
        .GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static)!;

    private readonly object? _previous;

    public DistributorConfigurationScope(IReadOnlyDictionary<string, string> values)
    {
        _previous = ResourceManagerField.GetValue(null);
        ResourceManagerField.SetValue(null, new OverridingResourceManager(values));
    }

    /// <summary>
    /// The three server addresses at the server stand-in's routes.
    /// </summary>
    public static DistributorConfigurationScope PointAt(ServerFixture server)
    {
        return new DistributorConfigurationScope(new Dictionary<string, string>
        {
            ["updateIndexUrl"] = server.BaseUrl + "/update/index.json",
            ["updateIndexStagingUrl"] = server.BaseUrl + "/update/staging/index.json",
            ["reportUploadUrl"] = server.BaseUrl + "/reports"
        });
    }

    public void Dispose()
    {
        ResourceManagerField.SetValue(null, _previous);
    }

    private sealed class OverridingResourceManager(IReadOnlyDictionary<string, string> values)
        : ResourceManager("TorneTor.Resources.Common.Config.Configuration", typeof(ConfigurationResource).Assembly)
    {
        public override string? GetString(string name, CultureInfo? culture)
        {
            return values.TryGetValue(name, out string? value) ? value : base.GetString(name, culture);
        }
    }
}

/// <summary>
/// The first WinRT activation (e.g. <c>Windows.ApplicationModel.Package.Current</c>, which the error
/// report asks for its package information) creates the WinRT runtime's module object. Off Windows
/// its constructor fails (no COM), the code that asked catches that, but the half-made object's
/// finalizer fails the same way later and takes the test host down. The module object is put in
/// place here without constructor and finalizer, so the activation itself still fails as it does
/// on Linux and nothing is left to finalize.
/// </summary>
public static class WinRTModuleOffWindows
{
    private static readonly Lock Gate = new();

    public static void Prepare()
    {
        lock (Gate)
        {
            Type module = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule", true)!;
            FieldInfo instance = module.GetFields(BindingFlags.NonPublic | BindingFlags.Static).Single(o => o.FieldType == module);
            if (instance.GetValue(null) == null)
            {
                object placeholder = RuntimeHelpers.GetUninitializedObject(module);
                GC.SuppressFinalize(placeholder);
                instance.SetValue(null, placeholder);
            }
        }
    }
}
