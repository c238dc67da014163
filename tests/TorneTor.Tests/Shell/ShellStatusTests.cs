using TorneTor.CloudFilterAPI;
using TorneTor.CloudFilterAPI.Shell;
using TorneTor.Model.Registry;
using TorneTor.Resource;
using TorneTor.Tests.Support;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Tests.Shell;

/// <summary>
/// What the shell shows of the sync: the engine's activity as the sync provider's status, and each
/// item's state (icon and tooltip) from the shell status service. Setting an item's state is WinRT
/// (StorageProviderItemProperties), so the tests read what the engine hands over.
/// </summary>
[Collection(EngineCollection.Name)]
public class ShellStatusTests(ServerFixture server)
{
    [Fact]
    public async Task AnIdleEngineReportsTheProviderAsIdle()
    {
        using var sync = await LocalSyncSetup.StartAsync(server);

        Assert.True(await Poll.UntilAsync(() =>
            sync.Get<ITorneTorSyncProvider>().GetProviderStatus() == CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_IDLE));
    }

    [Fact]
    public async Task ADocumentLockedByTheUserIsShownAsLockedByThem()
    {
        using var sync = await LocalSyncSetup.StartAsync(server);
        string collection = await sync.CreateCollectionAsync("States");
        await sync.UploadDocumentAsync(collection, "state.txt", "text");
        string document = sync.Open("TorneTor", "States", "state.txt");

        await sync.Get<IContextMenuResource>().PerformActionAsync(ContextMenuActionType.CmatLock, [document], CancellationToken.None);

        var states = (TestCustomPlaceholderState)sync.Get<ICustomPlaceholderState>();
        Assert.True(await Poll.UntilAsync(() => states.StateOf(document)?.HasFlag(IconStatus.LOCKED_OWNED) == true));
    }
}
