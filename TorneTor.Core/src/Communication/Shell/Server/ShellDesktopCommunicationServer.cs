using TorneTor.Communication.Shell.Service;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace TorneTor.Communication.Shell.Server;

/// <summary>
/// Serves the shell communication service over gRPC (HTTP/2) on the named pipe called after the
/// application. Kestrel's named pipe transport exists on Windows only.
/// </summary>
public class ShellDesktopCommunicationServer : IShellCommunicationServer
{
	private static readonly ILog _logger = LogManager.GetLogger(typeof(ShellDesktopCommunicationServer));

	private readonly IShellCommunicationService _shellCommunicationService;

	private WebApplication _app;

	public ShellDesktopCommunicationServer(IShellCommunicationService shellCommunicationService)
	{
		_shellCommunicationService = shellCommunicationService;
	}

	public async Task StartAsync(string pipeName, CancellationToken cToken)
	{
		WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
		builder.WebHost.UseNamedPipes();
		builder.WebHost.ConfigureKestrel(options =>
			options.ListenNamedPipe(pipeName, listenOptions => listenOptions.Protocols = HttpProtocols.Http2));
		builder.Services.AddGrpc();
		// The engine's own service instance is served, so the calls reach the engine's resources.
		builder.Services.AddSingleton(typeof(ShellCommunication.ShellCommunicationBase), _shellCommunicationService);

		_app = builder.Build();
		_app.MapGrpcService<ShellCommunication.ShellCommunicationBase>();

		await _app.StartAsync(cToken);
		_logger.Info($"Shell communication server listening on pipe {pipeName}");
	}

	public void Stop()
	{
		_app?.StopAsync().GetAwaiter().GetResult();
	}
}
