/*
 * Declares a server started asynchronously on a named pipe and stopped synchronously.
 */
namespace TorneTor.Communication.Shell.Server;

public interface IShellCommunicationServer
{
	Task StartAsync(string pipeName, CancellationToken cToken);

	void Stop();
}
