using System.Globalization;
using System.Runtime.CompilerServices;
using TorneTor.Config;
using TorneTor.Model.Update;
using TorneTor.Notification;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Resource.Update;
using TorneTor.Service;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Services;

/// <summary>
/// The update check and download (IUpdateResource) against the server's update index, as the
/// tray's start and its update window use them. Installing the bundle is the Windows package
/// manager's job (WinRT), which this machine has not.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class UpdateTests : IAsyncLifetime
{
    /// <summary>
    /// Every version comparison in these tests is made against this one.
    /// </summary>
    private const string INSTALLED = "3.4.0.0";

    private readonly ServerFixture _server;
    private readonly TestKernel _engine = new();
    private readonly DistributorConfigurationScope _distributor;
    private readonly AppSettingsScope _settings = new();
    /// <summary>
    /// Kept so DisposeAsync can restore it: the version override is static, and the collection's
    /// other tests would otherwise see 3.4.0.0.
    /// </summary>
    private readonly string _previousVersion;
    /// <summary>
    /// Only a folder this class created is deleted again; a local data folder that was already
    /// there is left alone.
    /// </summary>
    private readonly bool _createdBundleDirectory;
    private readonly List<ClientUpdate> _shown = new();

    public UpdateTests(ServerFixture server)
    {
        _server = server;
        // Forces Constants' static initialization before its version is read and overridden.
        RuntimeHelpers.RunClassConstructor(typeof(Constants).TypeHandle);
        _previousVersion = Constants.ApplicationVersion;
        Constants.OverrideApplicationVersion(INSTALLED);
        _distributor = DistributorConfigurationScope.PointAt(server);
        // The installed program's local data folder, where the bundle is downloaded to.
        _createdBundleDirectory = !Directory.Exists(Constants.PackagedLocalDataPath);
        Directory.CreateDirectory(Constants.PackagedLocalDataPath);
        // Records each offered update and answers false, which the check reports as declined (see
        // result.UpdateDeclined).
        Notifications.ShowUpdateWindow = update =>
        {
            _shown.Add(update);
            return Task.FromResult<bool?>(false);
        };
    }

    public Task InitializeAsync() => _engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(_engine.DatabasePath, CancellationToken.None);

    public async Task DisposeAsync()
    {
        await _server.PublishUpdateAsync("stable", "0.0.0.0", "0.0.0.0", []);
        await _server.PublishUpdateAsync("staging", "0.0.0.0", "0.0.0.0", []);
        Constants.OverrideApplicationVersion(_previousVersion);
        _distributor.Dispose();
        _settings.Dispose();
        _engine.Dispose();
        if (_createdBundleDirectory)
        {
            Directory.Delete(Constants.PackagedLocalDataPath, true);
        }
    }

    /// <summary>
    /// The x64 link from the update's text for the current UI culture, falling back to English.
    /// </summary>
    private static UpdateLink LinkOf(ClientUpdate update) =>
        update.Info.GetLocalizedUpdate(CultureInfo.CurrentUICulture, new CultureInfo("en")).X64;

    [Fact]
    public async Task ANewerVersionInTheIndexIsOfferedAndItsBundleDownloadedAndVerified()
    {
        // The bytes are arbitrary; the checks only look at whether the download matches what the
        // index names.
        byte[] bundle = "bundle of 9.1"u8.ToArray();
        await _server.PublishUpdateAsync("stable", "9.1.0.0", "1.0.0.0", bundle);
        var updates = _engine.Get<IUpdateResource>();

        ClientUpdateDialogResult result = await updates.CheckForUpdatesAsync(CancellationToken.None);

        Assert.True(result.UpdateDeclined);
        ClientUpdate update = Assert.Single(_shown);
        Assert.Equal("9.1.0.0", update.Info.Version);
        Assert.False(update.IsCritical);
        UpdateLink link = LinkOf(update);
        var progress = new List<double>();
        // Progress values go into the list; only the download's success is asserted.
        Assert.True(await updates.DownloadBundleAsync(link, new Progress<double>(progress.Add), CancellationToken.None));
        Assert.True(updates.HasLocalBundle);
        Assert.True(await updates.VerifyDownloadedBundleAsync(link, CancellationToken.None));
        // Deletes the local bundle, which HasLocalBundle then reflects.
        updates.CleanupUpdate();
        Assert.False(updates.HasLocalBundle);
    }

    [Fact]
    public async Task TheRegularCheckFindsTheUpdateAfterItsIntervalUntilItIsStopped()
    {
        await _server.PublishUpdateAsync("stable", "9.3.0.0", "1.0.0.0", "r"u8.ToArray());
        using var stop = new CancellationTokenSource();

        // The first regular check waits one interval, so nothing is shown right after the start;
        // the poll below waits for that check.
        await _engine.Get<IRegularUpdateCheckResource>().StartRegularUpdateCheckAsync(1, stop.Token);

        // The tray has just checked at its start, so the first regular check waits an interval.
        Assert.Empty(_shown);
        await Poll.UntilAsync(() => _shown.Count > 0, 3000);
        // Stops the regular checks before _shown is inspected, so no further checks add to it.
        stop.Cancel();
        Assert.Equal("9.3.0.0", Assert.Single(_shown).Info.Version);
    }

    [Fact]
    public async Task ABundleOtherThanTheOneTheIndexNamesIsRefused()
    {
        await _server.PublishUpdateAsync("stable", "9.1.0.0", "1.0.0.0", "bundle the index names"u8.ToArray());
        var updates = _engine.Get<IUpdateResource>();
        // The update is read while the index names the first bundle; republishing under the same
        // version then changes what the server serves.
        ClientUpdate update = await updates.TryGetAvailableUpdateAsync(CancellationToken.None);
        await _server.PublishUpdateAsync("stable", "9.1.0.0", "1.0.0.0", "another bundle"u8.ToArray());

        // The download itself succeeds; only verification against the link read earlier tells the
        // two bundles apart.
        Assert.True(await updates.DownloadBundleAsync(LinkOf(update), null, CancellationToken.None));

        // The downloaded bytes differ from the bundle the index named when the link was read, so
        // verification fails.
        Assert.False(await updates.VerifyDownloadedBundleAsync(LinkOf(update), CancellationToken.None));
        updates.CleanupUpdate();
        // The update window then offers a new download; installing without a bundle is refused.
        await Assert.ThrowsAsync<FileNotFoundException>(() => updates.UpdateFromBundleAndRestartAsync(false));
    }

    [Theory]
    [InlineData("stable", "3.4.0.0", "9.2.0.0", null)]
    [InlineData("staging", "3.4.0.0", "9.2.0.0", "9.2.0.0")]
    [InlineData("stable", "3.10.0.0", "0.0.0.0", "3.10.0.0")]
    [InlineData("stable", "3.3.9.9", "9.2.0.0", null)]
    public async Task OnlyTheConfiguredChannelsIndexIsAskedAndOnlyANewerVersionOffered(string channel, string stable, string staging, string? offered)
    {
        // The setting decides which channel's index is asked.
        _settings.Set("updateChannel", channel);
        await _server.PublishUpdateAsync("stable", stable, "1.0.0.0", "s"u8.ToArray());
        await _server.PublishUpdateAsync("staging", staging, "1.0.0.0", "t"u8.ToArray());

        ClientUpdate update = await _engine.Get<IUpdateResource>().TryGetAvailableUpdateAsync(CancellationToken.None);

        // update is null when nothing is offered, which the null rows expect.
        Assert.Equal(offered, update?.Info.Version);
    }

    [Fact]
    public async Task ACriticalUpdateIsRecordedWhenFirstSeenAndKeepsThatDate()
    {
        await _server.PublishUpdateAsync("stable", "4.0.0.0", "4.0.0.0", "c"u8.ToArray());
        var updates = _engine.Get<IUpdateResource>();
        var settings = _engine.Get<ISettingsResource>();

        ClientUpdate first = await updates.TryGetAvailableUpdateAsync(CancellationToken.None);
        // The first check records when the critical update was first seen.
        DateTime firstSeen = settings.CriticalUpdateAvailabilityDate;
        ClientUpdate again = await updates.TryGetAvailableUpdateAsync(CancellationToken.None);

        Assert.True(first.IsCritical);
        Assert.True(settings.CriticalUpdateAvailable);
        Assert.True(DateTime.UtcNow - firstSeen < TimeSpan.FromMinutes(1));
        // The second check keeps the first date instead of writing its own time.
        Assert.Equal(firstSeen, settings.CriticalUpdateAvailabilityDate);
        // Since the date was kept and is under a minute old, the whole grace period is still left.
        Assert.Equal(ClientUpdate.CRITICAL_UPDATE_GRACE_DAYS, again.DaysLeftToUpdate);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnAskedForCheckTellsWhenTheClientIsUpToDateOrTheIndexCannotBeReached(bool reachable)
    {
        var toasts = new List<IToastSettings>();
        Notifications.ShowToast = toasts.Add;
        using var index = new DistributorConfigurationScope(new Dictionary<string, string>
        {
            ["updateIndexUrl"] = (reachable ? _server.BaseUrl : "https://127.0.0.1:1") + "/update/index.json"
        });

        // Unlike CheckForUpdatesAsync, this check tells both outcomes by a toast, while still
        // returning NoUpdate.
        ClientUpdateDialogResult result = await _engine.Get<IUpdateResource>().CheckForUpdatesInteractivelyAsync(CancellationToken.None);

        Assert.Same(ClientUpdateDialogResult.NoUpdate, result);
        Assert.Equal(reachable ? TorneTor.Localization.Messages.UpToDateTile : TorneTor.Localization.Messages.UpdateCheckFailedNetwork,
            Assert.Single(toasts).Message);
    }

    [Fact]
    public async Task AnUnreachableIndexReportsTheLostConnectionAndOffersNothing()
    {
        using var unreachable = new DistributorConfigurationScope(new Dictionary<string, string> { ["updateIndexUrl"] = "https://127.0.0.1:1/update/index.json" });

        ClientUpdateDialogResult result = await _engine.Get<IUpdateResource>().CheckForUpdatesAsync(CancellationToken.None);

        Assert.Same(ClientUpdateDialogResult.NoUpdate, result);
        Assert.Empty(_shown);
        // The failed index request leaves the tracker reporting no backend connection.
        var tracker = _engine.Get<IConnectivityTracker>();
        Assert.False(tracker.IsConnectedToBackend);
        await tracker.DisposeAsync();
    }
}
