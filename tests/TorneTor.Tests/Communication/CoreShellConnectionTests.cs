/*
 * Tests CoreShellConnection, the client a second tray instance uses, in two ways. In the first,
 * the test hosts a gRPC ShellCommunication service on the Unix socket that a named pipe client
 * looks for, records each PerformContextMenuAction request, and checks that OpenSettingsWindow
 * sends exactly one OpenSettings action with no paths. In the second, nothing listens at all, and
 * the call must fail within a bound rather than wait forever.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using TorneTor.Communication.Shell.Client;

namespace TorneTor.Tests.Communication;

/// <summary>
/// A second tray instance hands over to the running engine through CoreShellConnection. The engine's
/// named pipe server runs on Windows only; off Windows a pipe client connects to the Unix socket
/// &lt;temp&gt;/CoreFxPipe_&lt;name&gt;, on which this test serves the shell communication service.
/// </summary>
public class CoreShellConnectionTests
{
	[Fact]
	public async Task OpenSettingsWindowAsksTheEngineForTheOpenSettingsAction()
	{
		// A fresh name per test keeps parallel runs off each other's socket.
		string intercomName = "TorneTor.Tests." + Guid.NewGuid().ToString("N");
		var service = new RecordingShellService();

		WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
		// Only HTTP/2 is offered, because gRPC needs it and, without TLS, the client must speak
		// HTTP/2 directly.
		builder.WebHost.ConfigureKestrel(options => options.ListenUnixSocket(
			Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + intercomName),
			listenOptions => listenOptions.Protocols = HttpProtocols.Http2));
		builder.Services.AddGrpc();
		// The instance is registered under its base type so MapGrpcService resolves this recording
		// instance.
		builder.Services.AddSingleton<ShellCommunication.ShellCommunicationBase>(service);
		await using WebApplication app = builder.Build();
		app.MapGrpcService<ShellCommunication.ShellCommunicationBase>();
		await app.StartAsync();

		// OpenSettingsWindow is synchronous, so Task.Run keeps it off the test's thread while the
		// server answers.
		await Task.Run(() => CoreShellConnection.Create(intercomName).OpenSettingsWindow());

		ContextMenuAction action = Assert.Single(service.Requests).Action;
		Assert.Equal(ContextMenuActionType.CmatOpenSettings, action.Type);
		Assert.Empty(action.Paths);
	}

	[Fact]
	public async Task ASecondStartGivesUpWithinItsBoundWhileNoEngineServesThePipe()
	{
		string intercomName = "TorneTor.Tests." + Guid.NewGuid().ToString("N");

		Task call = Task.Run(() => CoreShellConnection.Create(intercomName).OpenSettingsWindow());

		// WhenAny returns the call only if it ended before the 30-second delay, and awaiting it
		// then must throw.
		Assert.Same(call, await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(30))));
		await Assert.ThrowsAnyAsync<Exception>(() => call);
	}

	private class RecordingShellService : ShellCommunication.ShellCommunicationBase
	{
		public List<RequestContextMenuAction> Requests { get; } = new();

		public override Task<Empty> PerformContextMenuAction(RequestContextMenuAction request, ServerCallContext context)
		{
			Requests.Add(request);
			return Task.FromResult(new Empty());
		}
	}
}
