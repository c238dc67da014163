using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Rest.Clients.User;
using TorneTor.Service;
using TorneTor.Service.Sync;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Accounts;

/// <summary>
/// The background services Core starts for the signed-in accounts (UserServices): started, they
/// poll the server; stopped, they end.
/// </summary>
[Collection(EngineCollection.Name)]
public class UserServicesTests(ServerFixture server)
{
    [Fact]
    public async Task StartedServicesPollTheSignedInAccountsTimelineAndStopEndsThem()
    {
        using var engine = new TestKernel();
        var tokens = await engine.StartSignedInAsync();
        await server.AsAsync(tokens.UserId, HttpMethod.Post, "/collections", new { Name = "Polled" });
        var services = engine.Get<IUserServices>();

        await services.StartAsync(CancellationToken.None);
        bool polled = await AccountSync.EventuallyAsync(async () =>
            (await engine.InvokeAsync<IUserPersistence, UserData>((p, t) => p.LoadUserAsync(tokens.UserId, t))).LastTimelineId != null);
        await services.Stop(CancellationToken.None);

        Assert.True(polled);
        Assert.False(((PollingBackgroundService)engine.Get<ITimelineSyncService>()).IsActive);
        Assert.False(engine.Get<SyncService>().IsActive);
    }
}
