/*
 * Checks how ISettingsResource keeps settings. Values written through its properties survive an
 * engine restart. Values an administrator writes under the policies registry paths override them
 * from the next LoadSettings on, and some settings come from the registry alone. Each test owns a
 * TestKernel and starts it through StartAsync in the tray's order. Registry changes take effect
 * only when LoadSettings runs again.
 */
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Settings;

[Collection(EngineCollection.Name)]
public class SettingsResourceTests
{
    /// <summary>
    /// Bytes per megabyte: the registry gives the space limit in megabytes, and the property
    /// reports bytes.
    /// </summary>
    private const long MB = 1024L * 1024L;

    private static async Task<ISettingsResource> StartAsync(TestKernel engine)
    {
        // As the tray starts: the database first, then the settings from it.
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        var settings = engine.Get<ISettingsResource>();
        settings.LoadSettings();
        return settings;
    }

    [Fact]
    public async Task StoredSettingsAreReadBackAfterARestart()
    {
        using var engine = new TestKernel();
        var settings = await StartAsync(engine);
        // Defaults of a fresh database: automatic upload is on and the search order is -1.
        Assert.True(settings.AutoUploadChanges);
        Assert.Equal(-1, settings.SearchSelectedSearchOrder);

        var updateDate = new DateTime(2024, 5, 17, 8, 30, 0);
        settings.AutoUploadChanges = false;
        settings.FileSizeLimitMB = 250;
        settings.SearchSelectedTenant = "tenant-1";
        settings.SearchSelectedSearchOrder = 2;
        settings.CriticalUpdateAvailabilityDate = updateDate;

        // The restart yields a new settings instance, so the values checked below must come back
        // from the database.
        engine.Restart();
        var restarted = await StartAsync(engine);

        Assert.NotSame(settings, restarted);
        Assert.False(restarted.AutoUploadChanges);
        Assert.Equal(250, restarted.FileSizeLimitMB);
        Assert.Equal("tenant-1", restarted.SearchSelectedTenant);
        Assert.Equal(2, restarted.SearchSelectedSearchOrder);
        Assert.Equal(updateDate, restarted.CriticalUpdateAvailabilityDate);
        // The value was read from the database, not from the registry.
        Assert.False(restarted.IsSetInRegistry(SettingKeys.AUTO_UPLOAD_CHANGES));
    }

    [Fact]
    public async Task AnAdministratorsValueInTheRegistryWinsOverTheStoredOne()
    {
        using var engine = new TestKernel();
        var settings = await StartAsync(engine);
        settings.AutoUploadChanges = false;

        // The HKLM policy value 1 turns automatic upload on, whatever the user stored.
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES, 1);
        settings.LoadSettings();

        Assert.True(settings.IsSetInRegistry(SettingKeys.AUTO_UPLOAD_CHANGES));
        Assert.True(settings.AutoUploadChanges);
        // The user can't change what the administrator set.
        settings.AutoUploadChanges = false;
        // The assignment above had no effect while the registry value is set.
        Assert.True(settings.AutoUploadChanges);

        // Without the administrator's value the user's stored one applies again.
        engine.Registry.RemoveValueEverywhere(AppEnvironmentUtils.REGISTRY_OVERRIDE_AUTO_UPLOAD_CHANGES);
        settings.LoadSettings();
        Assert.False(settings.IsSetInRegistry(SettingKeys.AUTO_UPLOAD_CHANGES));
        Assert.False(settings.AutoUploadChanges);
    }

    [Fact]
    public async Task SettingsOnlyAnAdministratorSetsComeFromTheRegistry()
    {
        using var engine = new TestKernel();
        var settings = await StartAsync(engine);
        Assert.False(settings.IsSetInRegistry(SettingKeys.DISABLE_UPDATES));
        Assert.Equal(0, settings.MaxSpaceOccupiedOnDeviceInB);
        Assert.Empty(settings.IgnoreFetchRequestsFrom);

        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_DISABLE_UPDATES, "1");
        // Read from the HKCU policies path in megabytes: 100 becomes 100 * 1048576 = 104857600
        // bytes.
        WindowsRegistryUtils.SetValueAtPoliciesHkcuPath(AppEnvironmentUtils.REGISTRY_OVERRIDE_MAX_SPACE_OCCUPIED, 100);
        // Semicolon-separated process names; the trailing semicolon adds no entry, and names come
        // back trimmed and lower-cased.
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_EXCLUDE_FROM_DIRECTORY_LISTING, "SearchProtocolHost.exe; Backup.EXE;");
        settings.LoadSettings();

        Assert.True(settings.IsSetInRegistry(SettingKeys.DISABLE_UPDATES));
        Assert.Equal(100 * MB, settings.MaxSpaceOccupiedOnDeviceInB);
        // Compared sorted, so the order the names come back in doesn't matter.
        Assert.Equal(["backup.exe", "searchprotocolhost.exe"], settings.IgnoreFetchRequestsFrom.OrderBy(o => o));

        // "0" turns the flag off although a value is there.
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_DISABLE_UPDATES, "0");
        settings.LoadSettings();
        Assert.False(settings.IsSetInRegistry(SettingKeys.DISABLE_UPDATES));
    }
}
