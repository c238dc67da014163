using System.IO.Pipes;
using Grpc.Net.Client;

namespace TorneTor.Communication.Shell.Client;

/// <summary>
/// A client of the running engine's shell communication server, reached over the named pipe of the
/// given intercom name. A second tray instance uses it to hand over to the first.
/// </summary>
public class CoreShellConnection
{
	/// <summary>
	/// The longest wait for the pipe and for the call: the engine serves the pipe only once it has
	/// started, and a second instance must not wait for ever before it shuts down.
	/// </summary>
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

	private readonly string _intercomName;

	private CoreShellConnection(string intercomName)
	{
		_intercomName = intercomName;
	}

	public static CoreShellConnection Create(string intercomName)
	{
		return new CoreShellConnection(intercomName);
	}

	/// <summary>
	/// Asks the running engine to show its settings window, through the open-settings context menu
	/// action. Blocks until the engine has handled the call, at most <see cref="Timeout"/> to connect
	/// and twice that for the whole call; past that it throws.
	/// </summary>
	public void OpenSettingsWindow()
	{
		using GrpcChannel channel = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
		{
			HttpHandler = new SocketsHttpHandler
			{
				ConnectCallback = async (_, cToken) =>
				{
					var pipe = new NamedPipeClientStream(".", _intercomName, PipeDirection.InOut, PipeOptions.Asynchronous);
					await pipe.ConnectAsync(Timeout, cToken);
					return pipe;
				}
			}
		});

		var client = new ShellCommunication.ShellCommunicationClient(channel);
		client.PerformContextMenuAction(new RequestContextMenuAction
		{
			Action = new ContextMenuAction { Type = ContextMenuActionType.CmatOpenSettings }
		}, deadline: DateTime.UtcNow.Add(Timeout + Timeout));
	}
}
