using System.Configuration;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Text.Json;
using TorneTor.Config;
using TorneTor.Server;
using TorneTor.Utils;

namespace TorneTor.Tests.Support;

/// <summary>
/// The server stand-in, started in-process once for the <see cref="EngineCollection"/>. Points the program's
/// configuration at it (restServerUri, authServerUri) and accepts its self-signed certificate
/// (disableCertificateCheck). The settings are process-wide, so every test that talks to the
/// server belongs to that collection. Tests make their own users and data, through the API or the
/// server's /_test routes (stubs/Server/README.md).
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public ServerHost Server { get; private set; } = null!;

    /// <summary>
    /// https://127.0.0.1:port, no trailing slash.
    /// </summary>
    public string BaseUrl => Server.BaseUrl;

    public async Task InitializeAsync()
    {
        Server = await ServerHost.StartAsync(0);
        // Constants loads desktopclient.app.config into the settings on first use; load it now so
        // it cannot overwrite the values set here later.
        RuntimeHelpers.RunClassConstructor(typeof(Constants).TypeHandle);
        ConfigurationManager.AppSettings["restServerUri"] = Server.BaseUrl;
        ConfigurationManager.AppSettings["authServerUri"] = Server.BaseUrl;
        ConfigurationManager.AppSettings["disableCertificateCheck"] = "true";
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
    }

    /// <summary>
    /// Calls a route of the server without a token, e.g. a /_test route; the body is sent as
    /// kebab-case JSON. Returns the answer's JSON (default for an empty answer) and throws on an
    /// error status.
    /// </summary>
    public async Task<JsonElement> CallAsync(HttpMethod method, string route, object? body = null)
    {
        using HttpClient client = new(HttpClientSettings.CreateDefaultSocketSettings());
        using HttpRequestMessage request = new(method, BaseUrl + route);
        if (body != null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: ServerHost.Json);
        }

        using HttpResponseMessage response = await client.SendAsync(request);
        string content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{method} {route}: {(int)response.StatusCode} {content}");
        }

        return content.Length == 0 ? default : JsonDocument.Parse(content).RootElement.Clone();
    }

    /// <summary>
    /// A new user (in the default tenant unless one is given); returns its id.
    /// </summary>
    public async Task<string> CreateUserAsync(string? tenantId = null)
    {
        JsonElement user = await CallAsync(HttpMethod.Post, "/_test/users",
            new { Email = $"user-{Guid.NewGuid():N}@example.test", TenantId = tenantId });
        return user.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// A fresh token set for the user, as the token endpoint sends it (snake_case).
    /// </summary>
    public Task<JsonElement> IssueTokensAsync(string userId)
    {
        return CallAsync(HttpMethod.Post, "/_test/tokens", new { UserId = userId });
    }
}
