/*
 * Exercises the engine's connectivity tracker in three setups: against its own server that is
 * stopped and restarted on one port, against a listener that answers with plain HTTP where TLS is
 * expected, and against a port nothing listens on. Each test sets a check interval of 50 through
 * an app settings scope before the tracker is resolved. It subscribes a handler that queues each
 * reported state and polls until the expected number of changes has arrived. The tracker is
 * disposed at the end so its background checks stop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Persistence;
using TorneTor.Resources;
using TorneTor.Rest.Clients.User;
using TorneTor.Rest.Exceptions;
using TorneTor.Server;
using TorneTor.Service;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Services;

/// <summary>
/// The connection tracker: a loss is reported by the engine's error handling, the way back is
/// found by polling the server's health check.
/// </summary>
[Collection(EngineCollection.Name)]
public class ConnectivityTests(ServerFixture server)
{
    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port; disposing the listener releases
    /// it so a server can bind it.
    /// </summary>
    private static int FreePort()
    {
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public async Task TheTrackerSeesTheServerGoAwayAndComeBack()
    {
        // The tracker takes its check interval when it is made.
        using var settings = new AppSettingsScope().Set("connectivityCheckInterval", "50");
        using var engine = new TestKernel();
        var tokens = await engine.StartSignedInAsync();
        // The port is kept so the server can later be started again at the same address.
        int port = FreePort();
        ServerHost? own = await ServerHost.StartAsync(port);
        // The engine is pointed at this test's own server rather than the shared fixture, so
        // stopping it cuts off only this engine.
        settings.Set("restServerUri", own.BaseUrl);
        var tracker = engine.Get<IConnectivityTracker>();
        var changes = new ConcurrentQueue<bool>();
        tracker.OnConnectivityChanged += (connected, _) =>
        {
            changes.Enqueue(connected);
            return Task.CompletedTask;
        };
        try
        {
            Assert.True(await engine.Get<ITestConnectionResource>().TestConnectionWithCurrentSettingsAsync());

            await own.DisposeAsync();
            // Cleared so the finally block does not dispose the stopped server a second time.
            own = null;
            // A request of the engine fails; its error handling reports the lost connection.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => engine.Get<IUserRestClient>().GetLoggedInUserDataAsync(tokens, CancellationToken.None));
            Assert.Equal(ErrorLevel.WARN, await engine.Get<IUncaughtExceptionResource>().HandleExceptionAsync(error, CancellationToken.None));
            // The first change is the loss, reported as false.
            Assert.True(await Poll.UntilAsync(() => changes.Count == 1));
            Assert.False(tracker.IsConnectedToBackend);
            Assert.False(await engine.Get<ITestConnectionResource>().TestConnectionWithCurrentSettingsAsync());

            own = await ServerHost.StartAsync(port);
            // The restarted server answers the tracker's health-check polling, which yields the
            // second change, true.
            Assert.True(await Poll.UntilAsync(() => changes.Count == 2));
            Assert.Equal([false, true], changes);
            Assert.True(tracker.IsConnectedToBackend);
        }
        finally
        {
            // The tracker is disposed first so no check runs against a server being shut down.
            await tracker.DisposeAsync();
            if (own != null)
            {
                await own.DisposeAsync();
            }
        }
    }

    [Fact]
    public async Task AServiceThatAnswersTheHealthCheckWithoutTlsLeavesTheTrackerPollingUntilTheServerAnswers()
    {
        using var engine = new TestKernel();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        // A plain HTTP page where the server is expected: the TLS handshake fails.
        using TcpListener portal = new(IPAddress.Loopback, 0);
        portal.Start();
        int portalAnswers = 0;
        // Accepts connections in a loop, writes a raw HTTP 200 response without any TLS handshake,
        // and counts each answer; the task is discarded, not awaited.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using TcpClient client = await portal.AcceptTcpClientAsync();
                await client.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 6\r\n\r\n<html>"u8.ToArray());
                Interlocked.Increment(ref portalAnswers);
            }
        });
        using var settings = new AppSettingsScope().Set("connectivityCheckInterval", "50")
            .Set("restServerUri", "https://127.0.0.1:" + ((IPEndPoint)portal.LocalEndpoint).Port);
        var tracker = engine.Get<IConnectivityTracker>();
        var changes = new ConcurrentQueue<bool>();
        tracker.OnConnectivityChanged += (connected, _) =>
        {
            changes.Enqueue(connected);
            return Task.CompletedTask;
        };
        try
        {
            tracker.SetDisconnected();
            // Waiting for an answer shows that the tracker's poll reached the plain HTTP service
            // and did not count it as connected.
            Assert.True(await Poll.UntilAsync(() => portalAnswers > 0));
            // Only after the address is switched to the fixture server can a poll succeed and
            // report true.
            settings.Set("restServerUri", server.BaseUrl);

            Assert.True(await Poll.UntilAsync(() => changes.Count == 2));
            Assert.Equal([false, true], changes);
        }
        finally
        {
            await tracker.DisposeAsync();
        }
    }

    [Fact]
    public async Task RepeatedLossReportsNotifyOnceAndDisposalStopsTheChecks()
    {
        using var engine = new TestKernel();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        using var settings = new AppSettingsScope().Set("connectivityCheckInterval", "50").Set("restServerUri", "https://127.0.0.1:" + FreePort());
        var tracker = engine.Get<IConnectivityTracker>();
        var changes = new ConcurrentQueue<bool>();
        tracker.OnConnectivityChanged += (connected, _) =>
        {
            changes.Enqueue(connected);
            return Task.CompletedTask;
        };

        tracker.SetDisconnected();
        // A second loss report while already disconnected must not raise another change.
        tracker.SetDisconnected();
        Assert.True(await Poll.UntilAsync(() => changes.Count == 1));
        Assert.Throws<NotConnectedException>(tracker.ThrowIfNotConnected);
        await tracker.DisposeAsync();
        // After disposal the address becomes reachable, and 300 ms covers six 50 ms intervals, so
        // a check still running would have reported true.
        settings.Set("restServerUri", server.BaseUrl);
        await Task.Delay(300);

        Assert.Equal([false], changes);
        Assert.False(tracker.IsConnectedToBackend);
    }
}
