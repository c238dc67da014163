using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Resources;
using TorneTor.Resources.Common.Config;

namespace TorneTor.Tests.Support;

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
