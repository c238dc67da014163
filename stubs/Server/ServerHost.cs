// Stand-in for the document server (not available): the host. Builds the minimal-API app on
// 127.0.0.1 over https with a self-signed certificate made at start, the kebab-case JSON settings,
// the error writer, the bearer-token check, and maps every route. Tests start it in-process with
// ServerHost.StartAsync(0); by hand: dotnet run --project stubs/Server -- --urls https://127.0.0.1:5443
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TorneTor.Server;

public sealed class ServerHost : IAsyncDisposable, IDisposable
{
    /// <summary>The document API's JSON: kebab-case names, detail and dictionary keys as written.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.KebabCaseLower,
        DictionaryKeyPolicy = null,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly WebApplication _app;

    private ServerHost(WebApplication app, Store store, X509Certificate2 certificate, string baseUrl)
    {
        _app = app;
        Store = store;
        Certificate = certificate;
        BaseUrl = baseUrl;
    }

    /// <summary>e.g. https://127.0.0.1:5443 (no trailing slash).</summary>
    public string BaseUrl { get; }

    /// <summary>The self-signed certificate made at start; clients under test must trust it.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>The server's data, for tests that want to look at it directly (lock Store.Gate).</summary>
    public Store Store { get; }

    /// <summary>Starts on https://127.0.0.1:{port}; port 0 takes a free port.</summary>
    public static Task<ServerHost> StartAsync(int port = 0, ServerOptions? options = null) =>
        StartAsync($"https://127.0.0.1:{port}", options);

    public static async Task<ServerHost> StartAsync(string url, ServerOptions? options = null)
    {
        var uri = new Uri(url);
        var certificate = CreateCertificate();
        var store = new Store(options ?? new ServerOptions());
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Json.PropertyNamingPolicy;
            o.SerializerOptions.DictionaryKeyPolicy = null;
            o.SerializerOptions.Encoder = Json.Encoder;
        });
        builder.Services.AddSingleton(store);
        // No console lifetime: in a test process the server must not take Ctrl+C or SIGTERM.
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = null;
            k.Listen(IPAddress.Parse(uri.Host == "localhost" ? "127.0.0.1" : uri.Host), uri.Port, l =>
            {
                if (uri.Scheme == "https") l.UseHttps(certificate);
            });
        });
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(f => f.MultipartBodyLengthLimit = long.MaxValue);

        var app = builder.Build();
        app.Use(WriteErrorsAsync);
        app.Use((c, next) => AuthRoutes.AuthenticateAsync(c, next, store));
        app.UseRouting();
        AuthRoutes.Map(app, store);
        DocumentRoutes.Map(app, store);
        LocationRoutes.Map(app, store);
        AccountRoutes.Map(app, store);
        SupportRoutes.Map(app, store);
        await app.StartAsync();

        string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var bound = new Uri(address);
        return new ServerHost(app, store, certificate, $"{uri.Scheme}://127.0.0.1:{bound.Port}");
    }

    private static async Task WriteErrorsAsync(HttpContext c, RequestDelegate next)
    {
        try
        {
            await next(c);
        }
        catch (ApiError e)
        {
            c.Response.StatusCode = e.Status;
            if (e.Extra?.GetValueOrDefault("retry-after") is { } retryAfter) c.Response.Headers.RetryAfter = retryAfter.ToString();
            if (e.PlainBody != null)
            {
                c.Response.ContentType = "text/plain";
                await c.Response.WriteAsync(e.PlainBody);
                return;
            }
            var body = new Dictionary<string, object?> { ["code"] = e.Code, ["error"] = e.Error, ["message"] = e.Message };
            foreach (var extra in e.Extra ?? new()) body[extra.Key] = extra.Value;
            await c.Response.WriteAsJsonAsync(body, Json);
        }
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Exported and loaded again so the private key is usable by SslStream on every platform.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    private sealed class QuietLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>Small request helpers shared by the route files.</summary>
public static class Http
{
    /// <summary>Maps a route whose handler runs under the store's lock.</summary>
    public static void Api(this IEndpointRouteBuilder app, string method, string pattern, Store s, Func<HttpContext, IResult> handler) =>
        app.MapMethods(pattern, new[] { method }, (HttpContext c) => { lock (s.Gate) return handler(c); });

    /// <summary>Maps a route with a JSON body; the body is read first, the handler runs under the lock.</summary>
    public static void Api<T>(this IEndpointRouteBuilder app, string method, string pattern, Store s, Func<HttpContext, T, IResult> handler) =>
        app.MapMethods(pattern, new[] { method }, async (HttpContext c) =>
        {
            var body = await c.BodyAsync<T>();
            lock (s.Gate) return handler(c, body);
        });

    /// <summary>Maps a route with a multipart body holding the part "file"; the handler runs under the lock.</summary>
    public static void Upload(this IEndpointRouteBuilder app, string pattern, Store s, Func<HttpContext, byte[], string?, IFormCollection, IResult> handler) =>
        app.MapPost(pattern, async (HttpContext c) =>
        {
            var (data, fileName, form) = await c.FileAsync("file");
            lock (s.Gate) return handler(c, data, fileName, form);
        });

    public static string R(this HttpContext c, string key) => (string)c.Request.RouteValues[key]!;

    public static string? Q(this HttpContext c, string key)
    {
        string? value = c.Request.Query[key];
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public static List<string> QList(this HttpContext c, string key) =>
        c.Request.Query[key].SelectMany(v => (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList();

    public static int QInt(this HttpContext c, string key, int fallback) => int.TryParse(c.Q(key), out int v) ? v : fallback;

    public static bool QBool(this HttpContext c, string key) => bool.TryParse(c.Q(key), out bool v) && v;

    public static DateTime? QDate(this HttpContext c, string key) =>
        c.Q(key) is { } s ? DateTime.Parse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal) : null;

    public static User Me(this HttpContext c) => (User)c.Items["user"]!;

    public static string BaseUrl(this HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    public static async Task<T> BodyAsync<T>(this HttpContext c)
    {
        try
        {
            return await c.Request.ReadFromJsonAsync<T>(ServerHost.Json) ?? throw ApiError.Bad("A JSON body is required.");
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            throw ApiError.Bad("Unreadable JSON body: " + e.Message);
        }
    }

    public static async Task<(byte[] Data, string? FileName, IFormCollection Form)> FileAsync(this HttpContext c, string part)
    {
        if (!c.Request.HasFormContentType) throw ApiError.Bad("A multipart/form-data body is required.");
        var form = await c.Request.ReadFormAsync();
        var file = form.Files[part] ?? throw ApiError.Bad($"The form part '{part}' is missing.");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (buffer.ToArray(), file.FileName, form);
    }

    public static string? F(this IFormCollection form, string key) => string.IsNullOrEmpty(form[key]) ? null : form[key].ToString();
}
